/*
 * Builds the remove procedure by filling its template's SpecificDeletes marker with an IF/ELSE IF
 * chain over the entry types. Each branch holds the SpecificRemove template for types with
 * unflagged columns, the type's own embedded remove script, or both, and types with neither get no
 * branch. Unlike the select chain, no closing ELSE is added, so a type without a branch just
 * passes over the chain.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	class RemoveProcedure : IGenerator
	{
		private static readonly string RemoveProcedureTemplate;
		private static readonly string SpecificRemoveTemplate;

		static RemoveProcedure()
		{
			var thisAssembly = Assembly.GetExecutingAssembly();

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.RemoveProcedure.sql")))
			{
				RemoveProcedureTemplate = reader.ReadToEnd();
			}

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.SpecificRemove.sql")))
			{
				SpecificRemoveTemplate = reader.ReadToEnd();
			}
		}

		public int Order { get { return 3; } }

		public void Generate(TextWriter writer, Settings settings)
		{
			var thisAssembly = Assembly.GetExecutingAssembly();

			var specificRemovesString = new StringBuilder();
			bool first = true;

			foreach (EntriesDefinition.EntryDefinition entryDefinitionEntry in EntriesDefinition.Entries)
			{
				bool useSpecificScript = entryDefinitionEntry.SpecificColumns != null && entryDefinitionEntry.SpecificColumns.Any(col => !col.Value.DontGenrateInsertUpdate);
				bool useSpecificRemoveScriptResource = entryDefinitionEntry.SpecificRemoveScriptResource != null;

				if (!useSpecificScript && !useSpecificRemoveScriptResource)
				{
					first = false;
					continue;
				}

				// first only decides whether the branch starts with "ELSE "; with the current
				// Entries, Assembly opens the chain.
				specificRemovesString.AppendFormat("\t{0}IF @Type = {1}\n", first ? string.Empty : "ELSE ", entryDefinitionEntry.DirectoryEntryType);
				specificRemovesString.AppendLine("\tBEGIN");
				if (useSpecificScript)
				{
					specificRemovesString.AppendLine(Helper.Tabify(SpecificRemoveTemplate.Replace("/*--EntryName--*/", entryDefinitionEntry.Name), "\t\t"));
				}

				if (useSpecificRemoveScriptResource)
				{
					// For Role this opens
					// Flower.SqlServerDirectory.DbGenerator.Scripts.RoleUsersDelete.sql. Workflow
					// gets the SpecificRemove block for its DefinitionType table, followed by
					// WorkflowPreferredProcessorsDelete.
					using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream(@"Flower.SqlServerDirectory.DbGenerator.Scripts" + "." + entryDefinitionEntry.SpecificRemoveScriptResource + ".sql")))
					{
						specificRemovesString.AppendLine(Helper.Tabify(reader.ReadToEnd(), "\t\t"));
					}
				}
				specificRemovesString.AppendLine("\tEND");

				first = false;
			}
			writer.WriteLine(RemoveProcedureTemplate.Replace("/*--SpecificDeletes--*/", specificRemovesString.ToString()));
			writer.WriteLine();
		}
	}
}
