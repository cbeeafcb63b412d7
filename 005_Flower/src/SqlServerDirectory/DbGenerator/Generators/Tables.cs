/*
 * Writes the embedded Tables.sql template with its entry-id start and step markers filled from
 * Settings, followed by a blank line.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
    internal class Tables : IGenerator
    {
        private static readonly string TablesTemplate;

        /// <summary>
        /// The static constructor reads the template once for the whole process, and each Generate
        /// call then works on its own StringBuilder copy.
        /// </summary>
        static Tables()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(Program.ScriptsNamespace + ".Tables.sql")))
            {
                TablesTemplate = reader.ReadToEnd();
            }
        }

        public int Order { get { return 1; } }

        public void Generate(TextWriter writer, Settings settings)
        {
            var sb = new StringBuilder(TablesTemplate);
            // Program never changes these two values, so both stay at their Settings default of 1.
            sb.Replace("/*--EntryIdStart--*/", settings.EntryIdStart.ToString())
                .Replace("/*--EntryIdStep--*/", settings.EntryIdStep.ToString());

            writer.WriteLine(sb.ToString());
            writer.WriteLine();
        }
    }
}
