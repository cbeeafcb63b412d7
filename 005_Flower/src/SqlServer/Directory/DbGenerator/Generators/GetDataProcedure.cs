/*
 * Writes a GetData procedure for each entry kind that has at least one extra column not flagged
 * DontGenrateInsertUpdate, filling the embedded GetData template with the entry name and its
 * column list. Entries with no such column, such as Folder and Role, get no procedure.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class GetDataProcedure : IGenerator
    {
        private static readonly string GetData;
        
        static GetDataProcedure()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.GetData.sql")))
            {
                GetData = reader.ReadToEnd();
            }
        }

        public int Order
        {
            get { return 3; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            foreach (EntriesDefinition.EntryDefinition entryDefinition in EntriesDefinition.Entries)
            {
                if (entryDefinition.SpecificColumns != null)
                {
                    if (entryDefinition.SpecificColumns.Any(col => !col.Value.DontGenrateInsertUpdate))
                    {
                        StringBuilder getDataProcedureSb;

                        // Columns are joined with ",\n" and indented two tabs, so Message yields
                        // "\t\t[Data],\n\t\t[DataFormat]" with no trailing comma.
                        getDataProcedureSb = new StringBuilder(GetData)
                            .Replace("/*--EntryName--*/", entryDefinition.Name)
                            .Replace("/*--SpecificColumns--*/",
                                    string.Join(",\n",
                                        entryDefinition.SpecificColumns.Where(col => !col.Value.DontGenrateInsertUpdate)
                                            .Select(col => string.Format("\t\t[{0}]", col.Key))));

                        writer.WriteLine(getDataProcedureSb.ToString());
                        writer.WriteLine();
                    }
                }
            }
        }
    }
}
