/*
 * Builds the Remove procedure. For each entry kind that has extra columns or its own remove
 * script, it emits an IF @Type = n branch holding the delete from the entry's table, that script,
 * or both. The chained branches are then placed into the RemoveProcedure template. Both templates
 * are read once in the static constructor, while per-entry scripts are read from resources during
 * Generate.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class RemoveProcedure : IGenerator
    {
        private static readonly string RemoveProcedureTemplate;
        private static readonly string SpecificRemoveTemplate;

        static RemoveProcedure()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.RemoveProcedure.sql")))
            {
                RemoveProcedureTemplate = reader.ReadToEnd();
            }

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.SpecificRemove.sql")))
            {
                SpecificRemoveTemplate = reader.ReadToEnd();
            }
        }

        public int Order
        {
            get { return 3; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            StringBuilder sb = new StringBuilder();
            bool firstIf = true;

            foreach (EntriesDefinition.EntryDefinition entryDefinition in EntriesDefinition.Entries)
            {
                bool hasSpecificColumns = entryDefinition.SpecificColumns != null && entryDefinition.SpecificColumns.Any(col => !col.Value.DontGenrateInsertUpdate);
                bool hasSpecificScript = entryDefinition.SpecificRemoveScriptResource != null;

                // Folder has neither, so it gets no branch; Role has only a script, and Workflow
                // has both. The Workflow branch holds the SpecificRemove template with Workflow
                // substituted, then Scripts.WorkflowPreferredProcessorsDelete.sql, each indented
                // two tabs.
                if (hasSpecificColumns || hasSpecificScript)
                {
                    // firstIf is cleared after each entry, so every branch after the first entry's
                    // is written as ELSE IF, forming one chain.
                    sb.AppendFormat("\t{0}IF @Type = {1}\n", firstIf == false ? "ELSE " : string.Empty,
                        entryDefinition.DirectoryEntryType);
                    sb.AppendLine("\tBEGIN");

                    if (hasSpecificColumns)
                            sb.AppendLine(Helper.Tabify(SpecificRemoveTemplate.Replace("/*--EntryName--*/", entryDefinition.Name), "\t\t"));

                    // The resource name is the Scripts namespace plus the entry's name plus .sql.
                    // A missing resource makes GetManifestResourceStream return null, and the
                    // StreamReader constructor then throws.
                    if (hasSpecificScript)
                        using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts" + "." + entryDefinition.SpecificRemoveScriptResource + ".sql")))
                        {
                            sb.AppendLine(Helper.Tabify(reader.ReadToEnd(), "\t\t"));
                        }

                    sb.AppendLine("\tEND");
                }

                firstIf = false;
            }

            writer.WriteLine(RemoveProcedureTemplate
                    .Replace("/*--SpecificDeletes--*/", sb.ToString()));
            writer.WriteLine();
        }
    }
}
