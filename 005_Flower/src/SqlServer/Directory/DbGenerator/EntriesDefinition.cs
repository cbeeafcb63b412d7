/*
 * Declares, as a static table, each kind of directory entry the database generator writes SQL for:
 * its name, its numeric entry type and its own extra columns. The generators walk Entries in the
 * order listed. Helper.SpecificSelects and RemoveProcedure turn the list into an IF/ELSE IF chain
 * on @Type, while GetChildrenProcedure and GetDataProcedure emit procedures per entry. A column
 * flagged DontGenrateInsertUpdate is left out of every generated column list and join. The Role
 * and Workflow set columns are handled through named script resources instead.
 */
using System.Collections.Generic;
using Flower.Services.Data;

namespace Flower.SqlServer.Directory.DbGenerator
{
    static class EntriesDefinition
    {
        /// <summary>
        /// Order matters: it fixes the order of the IF branches in the generated selects and
        /// deletes, so the first entry becomes the bare IF and each later one an ELSE IF. Name is
        /// used both as a table name in INNER JOIN [Name] and as part of generated procedure names.
        /// </summary>
        public static readonly IEnumerable<EntryDefinition> Entries = new[]
        {
            new EntryDefinition
            {
                // The type is stored as the int value of DirectoryEntryTypes, and the generators
                // write that number straight into SQL as IF @Type = n or [Type] = n.
                Name = "Assembly", DirectoryEntryType = (int)DirectoryEntryTypes.Assembly,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Image", new ColumnInfo { Type = "varbinary(MAX)" } }
                    }
            },
            new EntryDefinition
            {
                Name = "Folder", DirectoryEntryType = (int)DirectoryEntryTypes.Folder
            },
            new EntryDefinition
            {
                Name = "Link", DirectoryEntryType = (int)DirectoryEntryTypes.Link,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Target", new ColumnInfo { Type = "nvarchar(MAX)" } }
                    }
            },
            new EntryDefinition
            {
                Name = "Message", DirectoryEntryType = (int)DirectoryEntryTypes.Message,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Data", new ColumnInfo { Type = "varbinary(MAX)" } },
                        { "DataFormat", new ColumnInfo { Type = "int" } }
                    }
            },
            new EntryDefinition 
            {
                Name = "Process", DirectoryEntryType = (int)DirectoryEntryTypes.Process,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Workflow", new ColumnInfo { Type = "nvarchar(MAX)" } }
                    }
            },
            new EntryDefinition
            {
                Name = "Processor", DirectoryEntryType = (int)DirectoryEntryTypes.Processor,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Configuration", new ColumnInfo { Type = "varbinary(MAX)" } },
                        { "ConfigurationFormat", new ColumnInfo { Type = "int" } }
                    }
            },
            new EntryDefinition
            {
                Name = "Role", DirectoryEntryType = (int)DirectoryEntryTypes.Role,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Users", new ColumnInfo { Type = "TNVarcharSet", DontGenrateInsertUpdate = true, Readonly = true } }
                    },
                SpecificInsertScriptResource = "RoleUsersInsert",
                SpecificUpdateScriptResource = "RoleUsersUpdate",
                SpecificRemoveScriptResource = "RoleUsersDelete"
            },
            new EntryDefinition
            {
                Name = "ServiceContainer", DirectoryEntryType = (int)DirectoryEntryTypes.ServiceContainer,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Configuration", new ColumnInfo { Type = "varbinary(MAX)" } },
                        { "ConfigurationFormat", new ColumnInfo { Type = "int" } }
                    }
            },
            new EntryDefinition
            {
                Name = "Set", DirectoryEntryType = (int)DirectoryEntryTypes.Set,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "MessageType", new ColumnInfo { Type = "nvarchar(MAX)" } },
                        { "Capacity", new ColumnInfo { Type = "int" } }
                    }
            },
            new EntryDefinition 
            {
                Name = "State", DirectoryEntryType = (int)DirectoryEntryTypes.State,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "Data", new ColumnInfo { Type = "varbinary(MAX)" } },
                        { "DataFormat", new ColumnInfo { Type = "int" } }
                    }
            },
            new EntryDefinition
            {
                Name = "Workflow", DirectoryEntryType = (int)DirectoryEntryTypes.Workflow,
                SpecificColumns = new Dictionary<string, ColumnInfo>
                    {
                        { "DefinitionType", new ColumnInfo { Type = "nvarchar(MAX)" } },
                        { "PreferredProcessors", new ColumnInfo { Type = "TNVarcharSet", DontGenrateInsertUpdate = true, Readonly = true } }
                    },
                SpecificInsertScriptResource = "WorkflowPreferredProcessorsInsert",
                SpecificUpdateScriptResource = "WorkflowPreferredProcessorsUpdate",
                SpecificRemoveScriptResource = "WorkflowPreferredProcessorsDelete"
            }
        };

        /// <summary>
        /// Describes one entry kind. SpecificColumns may be null, as for Folder, and every
        /// generator treats that the same as having no extra columns.
        /// </summary>
        public class EntryDefinition
        {
            public string Name { get; set; }
            /// <summary>
            /// Keys are column names, written in brackets into SQL; values give the SQL type. A
            /// dictionary keeps the columns unique by name.
            /// </summary>
            public Dictionary<string, ColumnInfo> SpecificColumns { get; set; }
            /// <summary>
            /// Each is the name of an embedded .sql resource, without prefix or extension.
            /// RemoveProcedure turns SpecificRemoveScriptResource into
            /// Flower.SqlServer.Directory.DbGenerator.Scripts.&lt;name&gt;.sql, and null means no
            /// extra script.
            /// </summary>
            public string SpecificInsertScriptResource { get; set; }
            public string SpecificUpdateScriptResource { get; set; }
            public string SpecificRemoveScriptResource { get; set; }
            public int DirectoryEntryType { get; set; }
        }

        public class ColumnInfo
        {
            /// <summary>
            /// SQL type text, copied verbatim, such as varbinary(MAX), int or TNVarcharSet.
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// When true, the column is excluded from generated select column lists, from data
            /// joins and from the GetData procedure. An entry whose columns are all flagged, such
            /// as Role, is treated as having no specific columns.
            /// </summary>
            public bool DontGenrateInsertUpdate { get; set; }
            public bool Readonly { get; set; }
        }
    }
}
