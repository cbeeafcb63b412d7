using System.IO;
using System.Reflection;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class GetAncestorProcedure : IGenerator
    {
        public int Order
        {
            // Same order value as the other procedure generators shown.
            get { return 3; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string getAncestorProcedure;
            
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.GetAncestor.sql")))
            {
                getAncestorProcedure = reader.ReadToEnd();
            }

            writer.WriteLine(
                getAncestorProcedure
                    .Replace("/*--ResultSelect--*/", Helper.SpecificSelects(4))
                    .Replace("/*--Info--*/", string.Empty)
                );

            writer.WriteLine(
                getAncestorProcedure
                    .Replace("/*--ResultSelect--*/", Helper.GeneralSelect(4))
                    .Replace("/*--Info--*/", "Info")
                );
        }
    }
}
