/*
 * Generates the family of child-listing stored procedures from embedded SQL templates, one for
 * every combination of entry kind, sort property, sort order and paging mode. It then produces the
 * same set again with no entry kind; those are marked Info and filter by a @Type bit mask. Each
 * procedure is built in stages: the inner children select is filled in first, and for paged modes
 * it is nested inside the LimitedChildrenSelect template before being placed into the GetChildren
 * procedure template. The static constructor loads all three templates once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Flower.Services.Data;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class GetChildrenProcedure : IGenerator
    {
        private static readonly string GetChildren;
        private static readonly string SpecificJoinedChildrenSelect;
        private static readonly string LimitedChildrenSelect;
        /// <summary>
        /// Maps each sort option to the column used for ordering. A SortProperty value missing here
        /// would make the lookup throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<SortProperty, string> SortPropertyToColumnMap;

        /// <summary>
        /// Indexed by paging mode 0, 1 or 2 to give the procedure name part: none, Offset or
        /// OffsetLimit.
        /// </summary>
        private static readonly string[] FilterNameSuffixes;

        static GetChildrenProcedure()
        {
            SortPropertyToColumnMap = new Dictionary<SortProperty, string>
                {
                    { SortProperty.Name, "[Name]" },
                    { SortProperty.CreatedOn, "[CreatedOn]" },
                    { SortProperty.UpdatedOn, "[UpdatedOn]" },
                    { SortProperty.Default, "[Id]" }
                };

            FilterNameSuffixes = new[] { string.Empty, "Offset", "OffsetLimit" };

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.GetChildren.sql")))
            {
                GetChildren = reader.ReadToEnd();
            }

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.SpecificJoinedChildrenSelect.sql")))
            {
                SpecificJoinedChildrenSelect = reader.ReadToEnd();
            }

            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Flower.SqlServer.Directory.DbGenerator.Scripts.LimitedChildrenSelect.sql")))
            {
                LimitedChildrenSelect = reader.ReadToEnd();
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
                foreach (SortProperty property in Enum.GetValues(typeof(SortProperty)))
                {
                    foreach (SortOrder order in Enum.GetValues(typeof(SortOrder)))
                    {
                        // offsetLimit 0 means no paging, 1 means @Offset only and 2 means @Offset
                        // and @Limit. It must stay below FilterNameSuffixes.Length.
                        for (int offsetLimit = 0; offsetLimit < 3; offsetLimit++)
                        {
                            GenerateSingleTypeChildrenSelectProcedure(writer, entryDefinition, property, order, offsetLimit);
                        }
                    }
                }
            }
            
            {
                // Passing null produces the type-independent Info procedures. They take @Type as a
                // parameter instead of fixing the type, and they select no entry-specific columns.
                foreach (SortProperty property in Enum.GetValues(typeof(SortProperty)))
                {
                    foreach (SortOrder order in Enum.GetValues(typeof(SortOrder)))
                    {
                        for (int offsetLimit = 0; offsetLimit < 3; offsetLimit++)
                        {
                            GenerateSingleTypeChildrenSelectProcedure(writer, null, property, order, offsetLimit);
                        }
                    }
                }
            }
        }

        private void GenerateSingleTypeChildrenSelectProcedure(TextWriter writer, EntriesDefinition.EntryDefinition entryDefinition, SortProperty property, SortOrder order, int offsetLimit)
        {
            StringBuilder childrenSelect = new StringBuilder(SpecificJoinedChildrenSelect);

            // Only columns not flagged DontGenrateInsertUpdate are selected, and the entry's own
            // table is joined only when at least one such column exists, so Folder and Role get
            // neither. For Message, the columns become "\t[Data],\n\t[DataFormat],\n" and the join
            // reads INNER JOIN [Message] data ON ent.Id = data.DirectoryEntryId.
            if (entryDefinition != null && entryDefinition.SpecificColumns != null &&
                entryDefinition.SpecificColumns.Any(col => !col.Value.DontGenrateInsertUpdate))
            {
                childrenSelect.Replace(
                    "/*--SpecificColumns--*/",
                    string.Concat(
                        entryDefinition.SpecificColumns.Where(col => !col.Value.DontGenrateInsertUpdate)
                            .Select(col => string.Format("\t[{0}],\n", col.Key))))
                            .Replace("/*--EntryDataJoin--*/", string.Format("INNER JOIN [{0}] data ON ent.Id = data.DirectoryEntryId", entryDefinition.Name));
            }
            else
            {
                childrenSelect.Replace("/*--SpecificColumns--*/", string.Empty)
                    .Replace("/*--EntryDataJoin--*/", string.Empty);
            }

            // A fixed entry kind filters on [Type] = n, while the null case keeps any row whose
            // type shares a bit with @Type. The SortClause marker is filled in every mode, but
            // ORDER BY is written only for the unpaged form, because paged forms nest this select
            // inside LimitedChildrenSelect.
            childrenSelect.Replace("/*--EntryType--*/", entryDefinition != null ? string.Format("AND [Type] = {0}", entryDefinition.DirectoryEntryType) : string.Format("AND [Type] & @Type <> 0"))
                .Replace("/*--SortClause--*/", string.Format("{0} {1}", SortPropertyToColumnMap[property], order == SortOrder.Asc ? "ASC" : "DESC"))
                .Replace("/*--OrderByClause--*/", offsetLimit == 0 ? string.Format("ORDER BY {0} {1}", SortPropertyToColumnMap[property], order == SortOrder.Asc ? "ASC": "DESC") : string.Empty);

            string childrenSelectStr = Helper.Tabify(childrenSelect.ToString(), "\t");

            if (offsetLimit > 0)
            {
                // Paged modes wrap the select in LimitedChildrenSelect and indent it again. Only
                // mode 2 adds the AND N < @Limit condition.
                childrenSelectStr = Helper.Tabify(new StringBuilder(LimitedChildrenSelect)
                    .Replace("/*--LimitFilter--*/", offsetLimit == 2 ? "AND N < @Limit" : string.Empty)
                    .Replace("/*--ChildrenSelect--*/", childrenSelectStr).ToString(), "\t");
            }

            // Builds the parameter list so that commas come out right. Example: Message, Name, Asc
            // in mode 2 gives the name parts Message, OffsetLimit and NameAsc, a leading comma, no
            // @Type, then "@Offset bigint," and "@Limit bigint". The Info variant in mode 0 gets a
            // leading comma and just "@Type int", with no trailing comma.
            StringBuilder childrenFilterProcedureSb = new StringBuilder(GetChildren)
                .Replace("/*--Info--*/", entryDefinition == null ? "Info" : string.Empty)
                .Replace("/*--EntryName--*/", entryDefinition != null ? entryDefinition.Name : string.Empty)
                .Replace("/*--Filter--*/", FilterNameSuffixes[offsetLimit])
                .Replace("/*--Sort--*/", property.ToString() + order.ToString())
                .Replace("/*--AdditionalParamsComma-*/", (entryDefinition == null || offsetLimit > 0) ? "," : string.Empty)
                .Replace("/*--TypeParam--*/", entryDefinition == null ? "\t@Type int" + ((offsetLimit > 0) ? "," : string.Empty) : string.Empty)
                .Replace("/*--OffsetParam--*/", offsetLimit > 0 ? "\t@Offset bigint" + ((offsetLimit > 1) ? "," : string.Empty) : string.Empty)
                .Replace("/*--LimitParam--*/", offsetLimit > 1 ? "\t@Limit bigint" : string.Empty)
                .Replace("/*--LimitedChildrenSelect--*/", childrenSelectStr);

            writer.WriteLine(childrenFilterProcedureSb.ToString());
            writer.WriteLine();
        }
    }
}
