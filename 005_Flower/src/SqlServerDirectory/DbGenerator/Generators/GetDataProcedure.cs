/*
 * Writes one GetData procedure from the embedded GetData.sql template for each entry type that has
 * at least one unflagged specific column, filling in the type name and a comma-separated list of
 * its bracketed columns.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	internal class GetDataProcedure : IGenerator
	{
		private static readonly string GetData;

		static GetDataProcedure()
		{
			Assembly thisAssembly = Assembly.GetExecutingAssembly();
			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.GetData.sql")))
			{
				GetData = reader.ReadToEnd();
			}
		}

		public int Order { get { return 3; } }

		public void Generate(TextWriter writer, Settings settings)
		{
			foreach (EntriesDefinition.EntryDefinition entryDefinitionEntry in EntriesDefinition.Entries)
			{
				// Types with null columns or only DontGenrateInsertUpdate columns, such as Folder
				// and Role, get no GetData procedure.
				if (entryDefinitionEntry.SpecificColumns != null && entryDefinitionEntry.SpecificColumns.Any(col => !col.Value.DontGenrateInsertUpdate))
				{
					var getDataScript = new StringBuilder(GetData)
						.Replace("/*--EntryName--*/", entryDefinitionEntry.Name)
						.Replace("/*--SpecificColumns--*/", string.Join(",\n", entryDefinitionEntry.SpecificColumns.Where(col => !col.Value.DontGenrateInsertUpdate).Select(col => string.Format("\t\t[{0}]", col.Key))));

					writer.WriteLine(getDataScript.ToString());
					writer.WriteLine();
				}
			}
		}
	}
}
