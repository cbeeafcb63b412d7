using System.IO;
using System.Reflection;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class GetProcedure : IGenerator
    {
        public int Order
        {
            get { return 3; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            string getProcedure;
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.GetProcedure.sql")))
            {
                getProcedure = reader.ReadToEnd();
            }

            // One indent tab matches this template's body, unlike the four tabs the ancestor
            // procedure uses.
            writer.WriteLine(getProcedure.Replace("/*--SpecificSelects--*/", Helper.SpecificSelects(1)));
        }
    }
}
