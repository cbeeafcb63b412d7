/*
 * Shared text helpers for the generators: indenting multi-line SQL, and building the per-type
 * select chain from the general and specific select templates, which the static constructor loads
 * once from embedded resources.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	static class Helper
	{
		private static readonly string SpecificSelectTemplate;
		private static readonly string GeneralSelectTemplate;

		static Helper()
		{
			Assembly thisAssembly = Assembly.GetExecutingAssembly();

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.SpecificSelect.sql")))
			{
				SpecificSelectTemplate = reader.ReadToEnd();
			}

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.GeneralSelect.sql")))
			{
				GeneralSelectTemplate = reader.ReadToEnd();
			}
		}

		private static string GenerateTabs(int tabsCount)
		{
			var tabs = new StringBuilder();
			for (int i = 0; i < tabsCount; i++)
			{
				tabs.Append('\t');
			}
			return tabs.ToString();
		}

		/// <summary>
		/// Prefixes the first line and each line that follows a CRLF; a line that follows a bare
		/// "\n" keeps its existing indentation.
		/// </summary>
		public static string Tabify(string str, string tabs)
		{
			return  tabs + str.Replace("\r\n", "\r\n" + tabs);
		}

		public static string GeneralSelect(int tabsCount)
		{
			return Tabify(GeneralSelectTemplate, GenerateTabs(tabsCount));
		}

		public static string SpecificSelects(int tabsCount)
		{
			string tabs = GenerateTabs(tabsCount);

			var resultSelectString = new StringBuilder();
			bool first = true;

			foreach (EntriesDefinition.EntryDefinition entryDefinitionEntry in EntriesDefinition.Entries)
			{
				string selectScript;
                
				if (entryDefinitionEntry.SpecificColumns != null && entryDefinitionEntry.SpecificColumns.Values.Any(col => !col.DontGenrateInsertUpdate))
				{
					var selectScriptBuilder = new StringBuilder(Tabify(SpecificSelectTemplate, "\t" + tabs));
					selectScript = selectScriptBuilder.Replace("/*--SpecificColumns--*/", string.Join(",\n" + tabs + "\t\t", entryDefinitionEntry.SpecificColumns.Where(col => !col.Value.DontGenrateInsertUpdate).Select(col => "[" + col.Key + "]"))).Replace("/*--EntityName--*/", entryDefinitionEntry.Name).ToString();
				}
				else
				{
					selectScript = Tabify(GeneralSelectTemplate, "\t" + tabs);
				}

				resultSelectString.AppendFormat("\n{0}{1}IF @Type = {2}\n{3}", tabs, first ? String.Empty : "ELSE ", entryDefinitionEntry.DirectoryEntryType, selectScript);

				first = false;
			}

			resultSelectString.AppendFormat("\n{0}ELSE\n{0}\tRETURN 2", tabs);

			return resultSelectString.ToString();
		}
	}
}
