/*
 * Writes the table-creation script with its entry id start and step markers replaced by the
 * Settings values. The static constructor loads the script from an embedded resource once per
 * process.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class Tables : IGenerator
    {
        private static readonly string TablesTemplate;

        static Tables()
        {
            var assembly = Assembly.GetExecutingAssembly();

            using (var reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.Tables.sql")))
                TablesTemplate = reader.ReadToEnd();
        }

        public int Order
        {
            get { return 1; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            // The cached template is copied so repeated calls start from unreplaced markers.
            var builder = new StringBuilder(TablesTemplate);

            builder.Replace("/*--EntryIdStart--*/", settings.EntryIdStart.ToString())
                   .Replace("/*--EntryIdStep--*/", settings.EntryIdStep.ToString());

            writer.WriteLine(builder.ToString());
            writer.WriteLine();
        }
    }
}
