/*
 * Builds one save stored-procedure script for each entry in EntriesDefinition.Entries by filling
 * the marker comments in the embedded SaveProcedure.sql template. For an entry with specific
 * columns, it splices in the common insertion and update templates plus any per-entry insert and
 * update scripts. It also fills the marker comments with argument, SET, column and value lists
 * built from those columns. Entries without specific columns get empty text at the insertion,
 * update and argument markers. Each finished script is followed by a blank line.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Flower.SqlServerDirectory.DbGenerator.Generators;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
    internal class SaveProcedures : IGenerator
    {
        /// <summary>
        /// Program sorts generators by Order, so 3 places these procedures after Tables and Types
        /// (both 1) and ProceduresAndFunctions (2).
        /// </summary>
        public int Order { get { return 3; } }

        public void Generate(TextWriter writer, Settings settings)
        {
            string scriptTemplate, commonDataInsertionTemplate, commonDataUpdateTemplate;

            var assembly = Assembly.GetExecutingAssembly();
            // The three shared templates are read once per Generate call, before the loop. A
            // missing resource makes GetManifestResourceStream return null, and the StreamReader
            // constructor then throws ArgumentNullException.
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(Program.ScriptsNamespace + ".SaveProcedure.sql")))
            {
                scriptTemplate = reader.ReadToEnd();
            }
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(Program.ScriptsNamespace + ".SpecificDataInsertion.sql")))
            {
                commonDataInsertionTemplate = reader.ReadToEnd();
            }

            using (var reader = new StreamReader(assembly.GetManifestResourceStream(Program.ScriptsNamespace + ".SpecificDataUpdate.sql")))
            {
                commonDataUpdateTemplate = reader.ReadToEnd();
            }

            foreach (var entry in EntriesDefinition.Entries)
            {
                // Each entry starts from a fresh copy of the template, so replacements made for
                // one entry never carry into the next.
                var sb = new StringBuilder(scriptTemplate);
                if (entry.SpecificColumns != null)
                {
                    string insertSpecificScript = string.Empty;
                    string updateSpecificScript = string.Empty;
                    // The per-entry scripts are optional; a null resource name leaves an empty
                    // string at that marker.
                    if (entry.SpecificInsertScriptResource != null)
                    {
                        using (var reader = new StreamReader(assembly.GetManifestResourceStream(Program.ScriptsNamespace + "." + entry.SpecificInsertScriptResource + ".sql")))
                        {
                            insertSpecificScript = reader.ReadToEnd();
                        }
                    }
                    if (entry.SpecificUpdateScriptResource != null)
                    {
                        using (var reader = new StreamReader(assembly.GetManifestResourceStream(Program.ScriptsNamespace + "." + entry.SpecificUpdateScriptResource + ".sql")))
                        {
                            updateSpecificScript = reader.ReadToEnd();
                        }
                    }
                    // The common insertion and update blocks are included only when at least one
                    // column takes part in insert and update. If every column is flagged
                    // DontGenrateInsertUpdate, only the per-entry scripts fill the markers, and
                    // they may be empty.
                    if (entry.SpecificColumns.Values.Any(col => !col.DontGenrateInsertUpdate))
                    {
                        sb
                            .Replace("/*--SpecificDataInsertion--*/", commonDataInsertionTemplate + "\n\n" + insertSpecificScript)
                            .Replace("/*--SpecificDataUpdate--*/", commonDataUpdateTemplate + "\n\n" + updateSpecificScript);
                    }
                    else
                    {
                        sb
                            .Replace("/*--SpecificDataInsertion--*/", insertSpecificScript)
                            .Replace("/*--SpecificDataUpdate--*/", updateSpecificScript);
                    }


                    // ToList fixes a single column order, which all four lists follow, so the SET
                    // pairs, column names and values line up.
                    var list = entry.SpecificColumns.ToList();
                    var argsSb = new StringBuilder();
                    var dataSetsSb = new StringBuilder();
                    var valuesSb = new StringBuilder();
                    var columnsSb = new StringBuilder();

                    for (int i = 0; i < list.Count; i++)
                    {
                        // A separator is written before each included column after index 0, and
                        // flagged columns add nothing. For columns A, B (flagged) and C, the
                        // column list is "A, C" and the value list is "@A, @C".
                        if (i > 0)
                        {
                            if (!list[i].Value.DontGenrateInsertUpdate)
                            {
                                dataSetsSb.AppendLine(",");
                                valuesSb.Append(", ");
                                columnsSb.Append(", ");
                            }
                        }
                        if (!list[i].Value.DontGenrateInsertUpdate)
                        {
                            dataSetsSb.AppendFormat("\t\t\t{0} = @{0}", list[i].Key);
                            columnsSb.AppendFormat("{0}", list[i].Key);
                            valuesSb.AppendFormat("@{0}", list[i].Key);
                        }
                        
                        // Every column becomes an argument, flagged ones included, and each
                        // argument ends in a comma. For example, key Foo of type INT marked
                        // Readonly gives "\t@Foo INT READONLY,". Line breaks go between arguments
                        // but not after the last one.
                        argsSb.AppendFormat("\t@{0} {1}{2},", list[i].Key, list[i].Value.Type, list[i].Value.Readonly ? " READONLY" : string.Empty);
                        if (i < list.Count - 1)
                        {
                            argsSb.AppendLine();
                        }
                    }
                    sb.Replace("/*--AdditionalArgs--*/", argsSb.ToString())
                        .Replace("/*--SpecificDataSets--*/", dataSetsSb.ToString())
                        .Replace("/*--SpecificDataValues--*/", valuesSb.ToString())
                        .Replace("/*--SpecificDataColumns--*/", columnsSb.ToString());
                }
                else
                {
                    // Only these three markers are cleared here; the SpecificData list markers are
                    // left as they are in the template.
                    sb.Replace("/*--SpecificDataInsertion--*/", string.Empty).Replace("/*--SpecificDataUpdate--*/", string.Empty)
                        .Replace("/*--AdditionalArgs--*/", string.Empty);
                }
                // The entry name and type are substituted for every entry, with the type rendered
                // through ToString.
                sb.Replace("/*--EntryName--*/", entry.Name)
                    .Replace("/*--DirectoryEntryType--*/", entry.DirectoryEntryType.ToString());
                writer.WriteLine(sb);
                writer.WriteLine();
            }
        }
    }
}
