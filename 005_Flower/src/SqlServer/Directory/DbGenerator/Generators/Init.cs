using System.IO;
using System.Reflection;
using System.Text;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class Init : IGenerator
    {
        private static readonly string InitScriptTemplate;

        static Init()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.Init.sql")))
            {
                InitScriptTemplate = reader.ReadToEnd();
            }
        }

        public int Order
        {
            // Order value 100, well above the 3 used by the procedure generators shown.
            get { return 100; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {

            StringBuilder initScriptSb = new StringBuilder(InitScriptTemplate);

            initScriptSb
                .Replace("/*--DefaultAdmin--*/", settings.DefaultAdmin);
            
            writer.WriteLine(initScriptSb);
            writer.WriteLine();
        }
    }
}
