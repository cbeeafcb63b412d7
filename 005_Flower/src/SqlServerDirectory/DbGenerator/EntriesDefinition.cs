/*
 * Declares, as one static table, the directory entry types that the SQL generators build scripts
 * for: each type's name, its integer type code, its type-specific columns and optional names of
 * embedded scripts. The generators in this namespace walk Entries in order and read these fields
 * for several jobs. They choose between a per-type select with a data-table join and the general
 * select, emit "IF @Type = n" branches, name the per-type procedures and assemble the remove
 * procedure. The table is built once at type initialisation and read by all of them, so one edit
 * here changes several generated scripts at once.
 */
using System.Collections.Generic;
using Flower.Directory.Data;

namespace Flower.SqlServerDirectory.DbGenerator
{
	/// <summary>
	/// Holds the two shape types and the single Entries table; it has no behaviour of its own.
	/// </summary>
	internal static class EntriesDefinition
	{
		/// <summary>
		/// One entry type. A type counts as having specific data only when SpecificColumns is
		/// non-null and holds at least one column whose DontGenrateInsertUpdate is false.
		/// GetChildrenProcedure, GetDataProcedure, Helper.SpecificSelects and RemoveProcedure all
		/// repeat that test, so they agree on which types get a joined data table.
		/// </summary>
		public class EntryDefinition
		{
			/// <summary>
			/// Used as the data table in the generated join "INNER JOIN [Name] data ON ent.Id =
			/// data.DirectoryEntryId", as part of per-type procedure names and in the select and
			/// remove templates, so it must name an existing table and fit inside square brackets.
			/// </summary>
			public string Name { get; set; }
			/// <summary>
			/// Keyed by column name, and the keys are emitted in square brackets in the select
			/// column lists. A null dictionary, an empty one or one whose columns are all flagged
			/// leads to the general select and no join.
			/// </summary>
			public Dictionary<string, ColumnInfo> SpecificColumns { get; set; }
			/// <summary>
			/// Names of embedded .sql resources, given without prefix or extension; in the entries
			/// shown they are set only for Role and Workflow, next to their set-typed columns.
			/// </summary>
			public string SpecificInsertScriptResource { get; set; }
			public string SpecificUpdateScriptResource { get; set; }
			/// <summary>
			/// RemoveProcedure loads this as
			/// Flower.SqlServerDirectory.DbGenerator.Scripts.&lt;value&gt;.sql and inlines it into
			/// that type's branch; null means no extra remove script.
			/// </summary>
			public string SpecificRemoveScriptResource { get; set; }
			public int DirectoryEntryType { get; set; }
		}

		/// <summary>
		/// Settings for one type-specific column.
		/// </summary>
		public class ColumnInfo
		{
			/// <summary>
			/// SQL type text, for example "varbinary(MAX)", "int" or the set type "TNVarcharSet".
			/// </summary>
			public string Type { get; set; }
			/// <summary>
			/// When true the column is left out of every generated column list, every join decision
			/// and the specific remove in these generators. It is set only on the TNVarcharSet
			/// columns, which come paired with the named script resources.
			/// </summary>
			public bool DontGenrateInsertUpdate { get; set; }
			/// <summary>
			/// Set to true together with DontGenrateInsertUpdate on both TNVarcharSet columns.
			/// </summary>
			public bool Readonly { get; set; }
		}

		/// <summary>
		/// Order matters: Helper.SpecificSelects turns the table into an IF/ELSE IF chain whose
		/// first branch has no ELSE, and GetChildrenProcedure writes its per-type procedures in
		/// this order before the all-types set. Each DirectoryEntryType value should appear once,
		/// because a duplicate gives two IF branches for the same code and only the first of them
		/// could run.
		/// </summary>
		public static readonly IEnumerable<EntryDefinition> Entries = new[]
		                                                                    	{
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
		                                                                    				// How the cases fall out: Assembly, Link, Message,
		                                                                    				// Process, Processor, ServicesContainer, Set and
		                                                                    				// State have only plain columns, so each gets a
		                                                                    				// joined select and a specific remove. Folder has
		                                                                    				// null columns and gets the general select with no
		                                                                    				// remove branch. Role's only column is flagged, so
		                                                                    				// it is selected like Folder but removed through
		                                                                    				// RoleUsersDelete. Workflow joins on DefinitionType
		                                                                    				// alone and gets both the specific remove and
		                                                                    				// WorkflowPreferredProcessorsDelete.
		                                                                    				Name = "Assembly", 
																						DirectoryEntryType = (int)DirectoryEntryType.Assembly,
		                                                                    				SpecificColumns = new Dictionary<string, ColumnInfo>
		                                                                    				                  	{{"Image", new ColumnInfo {Type = "varbinary(MAX)"}}}
		                                                                    			},
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
		                                                                    				Name = "Folder", 
																						DirectoryEntryType = (int)DirectoryEntryType.Folder,
		                                                                    				SpecificColumns = null
		                                                                    			},
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
		                                                                    				Name = "Link", 
																						DirectoryEntryType = (int)DirectoryEntryType.Link,
		                                                                    				SpecificColumns = new Dictionary<string, ColumnInfo>
		                                                                    				                  	{{"Target", new ColumnInfo {Type = "nvarchar(MAX)"}}}
		                                                                    			},
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
		                                                                    				Name = "Message",
																						DirectoryEntryType = (int)DirectoryEntryType.Message,
		                                                                    				SpecificColumns = new Dictionary<string, ColumnInfo>
		                                                                    				                  	{
		                                                                    				                  		{"Data", new ColumnInfo {Type = "varbinary(MAX)"}},
		                                                                    				                  		{"DataFormat", new ColumnInfo {Type = "int"}}
		                                                                    				                  	}
		                                                                    			},																						
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
		                                                                    				Name = "Process",
																						DirectoryEntryType = (int)DirectoryEntryType.Process,
		                                                                    				SpecificColumns = new Dictionary<string, ColumnInfo>
		                                                                    				                  	{{"Workflow", new ColumnInfo {Type = "nvarchar(MAX)"}}}
		                                                                    			},																							
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
		                                                                    				Name = "Processor",
																						DirectoryEntryType = (int)DirectoryEntryType.Processor,
		                                                                    				SpecificColumns = new Dictionary<string, ColumnInfo>
		                                                                    				                  	{
		                                                                    				                  		{"Configuration", new ColumnInfo {Type = "varbinary(MAX)"}},
		                                                                    				                  		{"ConfigurationFormat", new ColumnInfo {Type = "int"}}
		                                                                    				                  	}
		                                                                    			},																							
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
														                              		Name = "Role",
														                              		DirectoryEntryType = (int)DirectoryEntryType.Role,
														                              		SpecificColumns = new Dictionary<string, ColumnInfo>
														                              		                  	{{"Users", new ColumnInfo {Type = "TNVarcharSet", DontGenrateInsertUpdate = true, Readonly = true}}},
														                              		SpecificInsertScriptResource = "RoleUsersInsert",
														                              		SpecificUpdateScriptResource = "RoleUsersUpdate",
														                              		SpecificRemoveScriptResource = "RoleUsersDelete"
		                                                                    			},																							
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
														                              		Name = "ServicesContainer",
														                              		DirectoryEntryType = (int)DirectoryEntryType.ServicesContainer,
														                              		SpecificColumns = new Dictionary<string, ColumnInfo>
														                              		                  	{
														                              		                  		{"Configuration", new ColumnInfo {Type = "varbinary(MAX)"}},
														                              		                  		{"ConfigurationFormat", new ColumnInfo {Type = "int"}}
														                              		                  	}
																					}, 
																					// If changed update also in GetData.sql
		                                                                    		 new EntryDefinition
		                                                                    			{
		                                                                    				Name = "Set",
		                                                                    				DirectoryEntryType = (int)DirectoryEntryType.Set,
		                                                                    				SpecificColumns = new Dictionary<string, ColumnInfo>
		                                                                    				                  	{
		                                                                    				                  		{"MessageType", new ColumnInfo {Type = "nvarchar(MAX)"}},
		                                                                    				                  		{"Capacity", new ColumnInfo {Type = "int"}}
		                                                                    				                  	}
		                                                                    			}, 
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
														                              		Name = "State",
														                              		DirectoryEntryType = (int)DirectoryEntryType.State,
														                              		SpecificColumns = new Dictionary<string, ColumnInfo>
														                              		                  	{
														                              		                  		{"Data", new ColumnInfo {Type = "varbinary(MAX)"}},
														                              		                  		{"DataFormat", new ColumnInfo {Type = "int"}}
														                              		                  	}
																					}, 
																					// If changed update also in GetData.sql
		                                                                    		new EntryDefinition
		                                                                    			{
														                              		Name = "Workflow",
														                              		DirectoryEntryType = (int)DirectoryEntryType.Workflow,
														                              		SpecificColumns = new Dictionary<string, ColumnInfo>
														                              		                  	{
														                              		                  		{"DefinitionType", new ColumnInfo {Type = "nvarchar(MAX)"}},
														                              		                  		{"PreferredProcessors", new ColumnInfo {Type = "TNVarcharSet", DontGenrateInsertUpdate = true, Readonly = true}}
														                              		                  	},
														                              		SpecificInsertScriptResource = "WorkflowPreferredProcessorsInsert",
														                              		SpecificUpdateScriptResource = "WorkflowPreferredProcessorsUpdate",
														                              		SpecificRemoveScriptResource = "WorkflowPreferredProcessorsDelete"
		                                                                    			}
		                                                                    	};
	}
}
