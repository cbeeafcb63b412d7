/*
 * Writes one GetChildren stored procedure for every combination of entry type, sort property, sort
 * order and paging mode, plus a matching set that serves all types through a @Type bitmask. The
 * static constructor loads three embedded templates once: the procedure shell, the inner select
 * and a paging wrapper. GenerateSingleTypeChildrenSelectProcedure fills the inner select, wraps it
 * for offset or offset-plus-limit paging when asked, then drops it and the parameter list into the
 * shell. Procedure names are built from the Info marker, the entry name, the paging suffix and the
 * sort, such as Name followed by Ascending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Flower.Directory.Data;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	internal class GetChildrenProcedure : IGenerator
	{
		private static readonly string GetChildren;
		private static readonly string SpecificJoinedChildrenSelect;
		private static readonly string LimitedChildrenSelect;
		/// <summary>
		/// Every SortProperty value needs a key here, because Generate iterates all enum values and
		/// both lookups use the indexer; None sorts by [Id].
		/// </summary>
		private static readonly Dictionary<SortProperty, string> SortPropertyToColumnMap = new Dictionary<SortProperty, string>
			                                                                                  	{
			                                                                                  		{SortProperty.None, "[Id]"},
			                                                                                  		{SortProperty.Name, "[Name]"},
			                                                                                  		{SortProperty.UpdatedOn, "[UpdatedOn]"},
			                                                                                  		{SortProperty.CreatedOn, "[CreatedOn]"}
			                                                                                  	};

		/// <summary>
		/// Indexed by paging mode 0, 1 or 2 and appended to the procedure name; mode 0 adds
		/// nothing.
		/// </summary>
		private static readonly string[] FilterNameSuffixes = new[] {string.Empty, "Offset", "OffsetLimit"};

		static GetChildrenProcedure()
		{
			Assembly thisAssembly = Assembly.GetExecutingAssembly();

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.GetChildren.sql")))
			{
				GetChildren = reader.ReadToEnd();
			}

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.SpecificJoinedChildrenSelect.sql")))
			{
				SpecificJoinedChildrenSelect = reader.ReadToEnd();
			}

			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.LimitedChildrenSelect.sql")))
			{
				LimitedChildrenSelect = reader.ReadToEnd();
			}
		}

		public int Order { get { return 3; } }

		public void Generate(TextWriter writer, Settings settings)
		{
			foreach (EntriesDefinition.EntryDefinition entryDefinitionEntry in EntriesDefinition.Entries)
			{
				foreach (var property in Enum.GetValues(typeof(SortProperty)))
				{
					foreach (var order in Enum.GetValues(typeof(SortOrder)))
					{
						// Mode 0 is unpaged, mode 1 takes @Offset, and mode 2 takes @Offset and
						// @Limit.
						for (int filterOffsetLimit = 0; filterOffsetLimit < 3; filterOffsetLimit++)
						{
							GenerateSingleTypeChildrenSelectProcedure(writer, entryDefinitionEntry, (SortProperty)property, (SortOrder)order, filterOffsetLimit);
						}
					}
				}
			}

			{
				foreach (var property in Enum.GetValues(typeof(SortProperty)))
				{
					foreach (var order in Enum.GetValues(typeof(SortOrder)))
					{
						for (int filterOffsetLimit = 0; filterOffsetLimit < 3; filterOffsetLimit++)
						{
							// A null definition produces the all-types variant: its names carry
							// "Info", its rows are filtered by "[Type] & @Type <> 0" and it joins
							// no data table.
							GenerateSingleTypeChildrenSelectProcedure(writer, null, (SortProperty)property, (SortOrder)order, filterOffsetLimit);
						}
					}
				}
			}
		}

		private void GenerateSingleTypeChildrenSelectProcedure(TextWriter writer, EntriesDefinition.EntryDefinition entryDefinition, SortProperty property, SortOrder order, int offsetLimit)
		{
			var childrenSelectTemplate = new StringBuilder(SpecificJoinedChildrenSelect);
			// The join and the extra columns are added only when at least one column is not
			// flagged DontGenrateInsertUpdate; otherwise both markers are removed and the select
			// reads the entry table alone. Each column is written as a tab, the bracketed name, a
			// comma and a newline.
			if (entryDefinition != null && entryDefinition.SpecificColumns != null && entryDefinition.SpecificColumns.Any(col => !col.Value.DontGenrateInsertUpdate))
			{
				childrenSelectTemplate.Replace("/*--SpecificColumns--*/", string.Concat(entryDefinition.SpecificColumns.Where(col => !col.Value.DontGenrateInsertUpdate).Select(col => string.Format("\t[{0}],\n", col.Key))))
					.Replace("/*--EntryDataJoin--*/", string.Format("INNER JOIN [{0}] data ON ent.Id = data.DirectoryEntryId", entryDefinition.Name));
			}
			else
			{
				childrenSelectTemplate.Replace("/*--SpecificColumns--*/", string.Empty)
					.Replace("/*--EntryDataJoin--*/", string.Empty);
			}

			// Unpaged procedures end the inner select with ORDER BY; paged ones leave ordering to
			// the wrapper and use the sort text only in SortClause. Any order other than Ascending
			// maps to DESC.
			childrenSelectTemplate
				.Replace("/*--EntryType--*/", entryDefinition != null ? string.Format("AND [Type] = {0}", entryDefinition.DirectoryEntryType) : string.Format("AND [Type] & @Type <> 0"))
				.Replace("/*--SortClause--*/", string.Format("{0} {1}", SortPropertyToColumnMap[property], order == SortOrder.Ascending ? "ASC" : "DESC"))
				.Replace("/*--OrderByClause--*/", offsetLimit == 0 ? string.Format("ORDER BY {0} {1}", SortPropertyToColumnMap[property], order == SortOrder.Ascending ? "ASC" : "DESC") : String.Empty);

			string childrenSelect = childrenSelectTemplate.ToString();
			childrenSelect = Helper.Tabify(childrenSelect, "\t");

			// Paged modes wrap the already indented select in LimitedChildrenSelect and indent the
			// result once more; only mode 2 adds "AND N < @Limit".
			if (offsetLimit > 0)
			{
				childrenSelect = Helper.Tabify(new StringBuilder(LimitedChildrenSelect)
				                               	.Replace("/*--LimitFilter--*/", offsetLimit == 2 ? "AND N < @Limit" : string.Empty)
				                               	.Replace("/*--ChildrenSelect--*/", childrenSelect)
				                               	.ToString(), "\t");
			}

			// The commas keep the parameter list valid for each mix. For example, all-types in
			// mode 2 gives ",", "@Type int,", "@Offset bigint," and "@Limit bigint". A single type
			// in mode 1 gives "," and "@Offset bigint". A single type in mode 0 adds no parameters
			// beyond those in the template.
			var procedureScript = new StringBuilder(GetChildren)
				.Replace("/*--Info--*/", entryDefinition == null ? "Info" : string.Empty)
				.Replace("/*--EntryName--*/", entryDefinition != null ? entryDefinition.Name : string.Empty)
				.Replace("/*--Filter--*/", FilterNameSuffixes[offsetLimit])
				.Replace("/*--Sort--*/", property.ToString() + order.ToString())
				.Replace("/*--AdditionalParamsComma-*/", entryDefinition == null || offsetLimit > 0 ? "," : string.Empty)
				.Replace("/*--TypeParam--*/", entryDefinition == null ? ("\t@Type int" + (offsetLimit > 0 ? "," : string.Empty)) : string.Empty)
				.Replace("/*--OffsetParam--*/", offsetLimit > 0 ? "\t@Offset bigint" + (offsetLimit > 1 ? "," : string.Empty) : string.Empty)
				.Replace("/*--LimitParam--*/", offsetLimit > 1 ? "\t@Limit bigint" : string.Empty)
				.Replace("/*--LimitedChildrenSelect--*/", childrenSelect);

			writer.WriteLine(procedureScript.ToString());
			writer.WriteLine();
		}
	}
}
