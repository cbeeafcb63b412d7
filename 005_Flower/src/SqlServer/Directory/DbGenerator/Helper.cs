/*
 * Provides indentation helpers and the select fragments shared by the Get and GetAncestor
 * generators. The static constructor loads the SpecificSelect and GeneralSelect templates once.
 * GeneralSelect indents the common select, while SpecificSelects walks Entries to build an IF
 * @Type = n / ELSE IF chain that chooses a per-kind select and ends in RETURN 2 for any other
 * type.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flower.SqlServer.Directory.DbGenerator
{
    static class Helper
    {
        private static readonly string SpecificSelectTemplate;
        private static readonly string GeneralSelectTemplate;

        static Helper()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.SpecificSelect.sql")))
            {
                SpecificSelectTemplate = reader.ReadToEnd();
            }

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.GeneralSelect.sql")))
            {
                GeneralSelectTemplate = reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns tabsCount tab characters; zero or a negative count gives an empty string.
        /// </summary>
        private static string GenerateTabs(int tabsCount)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < tabsCount; i++)
            {
                sb.Append('\t');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Indents the first line and each line that follows a CRLF, so Tabify("a\r\nb", "\t")
        /// gives "\ta\r\n\tb". Lines split by a bare \n, such as those built in SpecificSelects,
        /// are not indented.
        /// </summary>
        public static string Tabify(string str, string tabs)
        {
            return tabs + str.Replace("\r\n", "\r\n" + tabs);
        }

        public static string GeneralSelect(int tabsCount)
        {
            return Tabify(GeneralSelectTemplate, GenerateTabs(tabsCount));
        }

        public static string SpecificSelects(int tabsCount)
        {
            string tabs = GenerateTabs(tabsCount);
            StringBuilder sb = new StringBuilder();
            bool firstIf = true;

            foreach (EntriesDefinition.EntryDefinition entryDefinition in EntriesDefinition.Entries)
            {
                // Kinds whose columns are all flagged DontGenrateInsertUpdate, such as Role, and
                // Folder with no columns, fall to the general select branch.
                bool hasSpecificColumns = entryDefinition.SpecificColumns != null && entryDefinition.SpecificColumns.Values.Any(col => !col.DontGenrateInsertUpdate);

                if (hasSpecificColumns)
                {
                    const string tabulator = "\t";
                    StringBuilder specificSelectStringBuilder;
                    string specificSelect;

                    // The template is indented one tab deeper than the IF line, and the columns
                    // are joined so that each following one lines up. With tabsCount 1, Message's
                    // columns become "[Data],\n\t\t\t[DataFormat]".
                    specificSelectStringBuilder = new StringBuilder(Tabify(SpecificSelectTemplate, tabulator + tabs))
                    .Replace("/*--SpecificColumns--*/",
                        string.Join(",\n" + tabs + tabulator + tabulator,
                            entryDefinition.SpecificColumns.Where(col => !col.Value.DontGenrateInsertUpdate)
                                .Select(col => string.Format("[{0}]", col.Key))));

                    specificSelect = specificSelectStringBuilder
                    .Replace("/*--EntityName--*/", entryDefinition.Name)
                    .ToString();

                    // Each branch begins on a new line at the IF's indent, and ELSE is added for
                    // every entry after the first.
                    sb.AppendFormat("\n{0}{1}IF @Type = {2}\n{3}",
                        tabs,
                        firstIf == false ? "ELSE " : string.Empty,
                        entryDefinition.DirectoryEntryType,
                        specificSelect);
                }
                else
                {
                    sb.AppendFormat("\n{0}{1}IF @Type = {2}\n{3}",
                        tabs,
                        firstIf == false ? "ELSE " : string.Empty,
                        entryDefinition.DirectoryEntryType,
                        (Tabify(GeneralSelectTemplate, "\t" + tabs)));
                }

                firstIf = false;
            }

            // Types matching no entry end the procedure with return value 2.
            sb.AppendFormat("\n{0}ELSE\n{0}\tRETURN 2", tabs);

            return sb.ToString();
        }
    }
}
