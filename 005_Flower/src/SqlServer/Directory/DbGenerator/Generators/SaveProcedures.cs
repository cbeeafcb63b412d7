/*
 * Writes one save procedure per entry in EntriesDefinition.Entries by filling placeholders in an
 * embedded SQL template. The main template and the generic insertion and update fragments are read
 * once per call. Each entry gets a fresh copy of the main template and its optional own insert and
 * update scripts. When it has specific columns, it also gets generated parameter, SET, column and
 * value lists. Entry name and type are substituted last, so those markers are also filled inside
 * any fragment inserted earlier. With Order 3 it runs after the Order 1 and 2 scripts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    internal class SaveProcedures : IGenerator
    {
        public int Order
        {
            get { return 3; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            string scriptTemplate;

            var assembly = Assembly.GetExecutingAssembly();

            // Resource names follow "<ScriptsNamespace>.<name>.sql"; the same pattern locates
            // every fragment below.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(String.Format("{0}.{1}.sql", Program.ScriptsNamespace, "SaveProcedure"))))
                scriptTemplate = reader.ReadToEnd();

            string dataInsertionTemplate;

            using (var reader = new StreamReader(assembly.GetManifestResourceStream(String.Format("{0}.{1}.sql", Program.ScriptsNamespace, "SpecificDataInsertion"))))
                dataInsertionTemplate = reader.ReadToEnd();

            string dataUpdateTemplate;

            using (var reader = new StreamReader(assembly.GetManifestResourceStream(String.Format("{0}.{1}.sql", Program.ScriptsNamespace, "SpecificDataUpdate"))))
                dataUpdateTemplate = reader.ReadToEnd();

            foreach (var entry in EntriesDefinition.Entries)
            {
                // Each entry starts from the unmodified template, because Replace changes the
                // builder in place and replaces every occurrence.
                var builder = new StringBuilder(scriptTemplate);

                if (entry.SpecificColumns != null)
                {
                    string specificInsertScript = String.Empty;
                    string specificUpdateScript = String.Empty;

                    if (entry.SpecificInsertScriptResource != null)
                        using (var reader = new StreamReader(assembly.GetManifestResourceStream(String.Format("{0}.{1}.sql", Program.ScriptsNamespace, entry.SpecificInsertScriptResource))))
                            specificInsertScript = reader.ReadToEnd();

                    if (entry.SpecificUpdateScriptResource != null)
                        using (var reader = new StreamReader(assembly.GetManifestResourceStream(String.Format("{0}.{1}.sql", Program.ScriptsNamespace, entry.SpecificUpdateScriptResource))))
                            specificUpdateScript = reader.ReadToEnd();

                    // The generic insertion and update fragments are included only when at least
                    // one column is not marked DontGenrateInsertUpdate. Otherwise just the entry's
                    // own scripts, possibly empty, take the markers.
                    if (entry.SpecificColumns.Values.Any(col => !col.DontGenrateInsertUpdate))
                        builder
                            .Replace("/*--SpecificDataInsertion--*/", dataInsertionTemplate + "\n\n" + specificInsertScript)
                            .Replace("/*--SpecificDataUpdate--*/", dataUpdateTemplate + "\n\n" + specificUpdateScript);
                    else
                        builder
                            .Replace("/*--SpecificDataInsertion--*/", specificInsertScript)
                            .Replace("/*--SpecificDataUpdate--*/", specificUpdateScript);

                    // Parameters:
                    var readonlyDataColumns = new StringBuilder();
                    // Update assignments:
                    var specificDataSetsBuilder = new StringBuilder();
                    // Insert body
                    var specificDataValuesBuilder = new StringBuilder();
                    // Insert names
                    var specificDataColumnsBuilder = new StringBuilder();

                    // Example: columns A, B, C where only B is DontGenrateInsertUpdate give
                    // columns "A, C" and values "@A, @C". They also give SET lines "A = @A" and "C
                    // = @C" joined by a comma and line break, and three parameter lines "@A
                    // type,", "@B type," and "@C type,".
                    var list = entry.SpecificColumns.ToList();

                    // Builds data for all SPs:
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Separators go only before included columns that follow an included
                        // one, so an excluded column never leaves a stray comma.
                        if (specificDataColumnsBuilder.Length > 0
                            && !list[i].Value.DontGenrateInsertUpdate)
                        {
                            specificDataSetsBuilder.AppendLine(",");
                            specificDataValuesBuilder.Append(", ");
                            specificDataColumnsBuilder.Append(", ");
                        }

                        // Built for  UPDATE
                        if (!list[i].Value.DontGenrateInsertUpdate)
                        {
                            // Each SET line is indented by three tabs and assigns the column from
                            // the parameter of the same name.
                            specificDataSetsBuilder.AppendFormat("\t\t\t{0} = @{0}", list[i].Key);
                            // Name of the column(s)
                            specificDataColumnsBuilder.AppendFormat("{0}", list[i].Key);
                            // Value of the passed parameter
                            specificDataValuesBuilder.AppendFormat("@{0}", list[i].Key);
                        }

                        // Comma separated SP function parameters:
                        readonlyDataColumns
                            .AppendFormat("\t@{0} {1}{2},", list[i].Key, list[i].Value.Type, list[i].Value.Readonly ? " READONLY" : String.Empty);

                        // Every parameter, including excluded ones, keeps its trailing comma; line
                        // breaks go only between parameters, so the last has none.
                        if (i < list.Count - 1)
                            readonlyDataColumns.AppendLine();
                    }

                    builder.Replace("/*--AdditionalArgs--*/", readonlyDataColumns.ToString())
                           .Replace("/*--SpecificDataSets--*/", specificDataSetsBuilder.ToString())
                           .Replace("/*--SpecificDataValues--*/", specificDataValuesBuilder.ToString())
                           .Replace("/*--SpecificDataColumns--*/", specificDataColumnsBuilder.ToString());
                }
                else
                {
                    // Entries without specific columns get no extra parameters and no insert or
                    // update fragments; only these three markers are cleared.
                    builder
                        .Replace("/*--SpecificDataInsertion--*/", String.Empty)
                        .Replace("/*--SpecificDataUpdate--*/", String.Empty)
                        .Replace("/*--AdditionalArgs--*/", String.Empty);
                }

                builder
                    .Replace("/*--EntryName--*/", entry.Name)
                    .Replace("/*--DirectoryEntryType--*/", entry.DirectoryEntryType.ToString());

                // Each procedure is followed by a blank line, and Main adds one more after the
                // whole set.
                writer.WriteLine(builder);
                writer.WriteLine();
            }
        }
    }

}
