/*
 * Checks the SQL Server scripts without a server. The first test runs the DbGenerator's entry
 * point to write the directory script to a temp file, builds the list of procedure names the
 * directory code calls, and requires each name to appear as a dbo procedure or function. The
 * shipped queue and state store scripts get the same name check against fixed lists. Every script
 * must also parse as T-SQL with no errors.
 */
namespace Flower.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Flower.Services.Data;
    using Microsoft.SqlServer.TransactSql.ScriptDom;
    using Xunit;
    using SortOrder = Flower.Services.Data.SortOrder;

    /// <summary>
    /// No SQL Server runs here, so the SQL Server parts' scripts are held against the names their
    /// C# calls and parsed as T-SQL.
    /// </summary>
    public class SqlServerTests
    {
        /// <summary>
        /// Returns only syntax errors; an empty list does not prove that referenced tables or
        /// procedures exist.
        /// </summary>
        private static IList<ParseError> Parse(string script)
        {
            IList<ParseError> errors;
            // The true argument makes the parser start with quoted identifiers turned on.
            new TSql160Parser(true).Parse(new StringReader(script), out errors);
            return errors;
        }

        [Fact]
        public void GeneratorWritesEveryProcedureTheDirectoryCallsAndTheAdmin()
        {
            var file = Path.GetTempFileName();
            // Loads the generator by assembly name and calls its entry point. The arguments go in
            // as a single string[] inside the object[] that Invoke expects.
            System.Reflection.Assembly.Load("Flower.SqlServer.Directory.DbGenerator").EntryPoint
                .Invoke(null, new object[] { new[] { "v0.1", "/adm", "admin", "/o", file } });
            var script = File.ReadAllText(file);

            var names = new List<string>
            {
                "GetPathById", "GetAccessControlList", "GetAccessControlLists", "GetDirectoryEntry", "GetRoleUsers",
                "GetWorkflowPreferredProcessors", "GetRolesUsers", "GetWorkflowsPreferredProcessors", "GetInfo",
                "CountChildren", "GetAncestor", "GetAncestorInfo", "SaveAccessControlList", "MoveDirectoryEntry",
                "RemoveDirectoryEntry", "DirectoryEntryExists"
            };
            // All is left out because no per-kind procedures are built for it.
            var kinds = Enum.GetValues(typeof(DirectoryEntryTypes)).Cast<DirectoryEntryTypes>().Where(t => t != DirectoryEntryTypes.All).ToList();
            // Built as 025's GetChildren and GetChildrenInfo build them.
            foreach (var children in kinds.Select(t => t + "Children").Concat(new[] { "ChildrenInfo" }))
                foreach (SortProperty property in Enum.GetValues(typeof(SortProperty)))
                    foreach (SortOrder order in Enum.GetValues(typeof(SortOrder)))
                        foreach (var paging in new[] { "", "Offset", "OffsetLimit" })
                            names.Add("Get" + children + paging + property + order);
            // Data getters exist for every kind except Folder and Role.
            names.AddRange(kinds.Where(t => t != DirectoryEntryTypes.Folder && t != DirectoryEntryTypes.Role).Select(t => "Get" + t + "Data"));
            // One Save procedure is expected for each concrete DirectoryEntry subclass in the data
            // assembly, except DirectoryEntryInfo.
            names.AddRange(typeof(DirectoryEntry).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(DirectoryEntry)) && !t.IsAbstract && t != typeof(DirectoryEntryInfo))
                .Select(t => "Save" + t.Name));

            // Filtering to the missing names means a failure lists exactly the procedures the
            // script lacks.
            Assert.Empty(names.Where(name => !script.Contains("PROCEDURE [dbo].[" + name + "]") && !script.Contains("FUNCTION [dbo].[" + name + "]")));
            // The user name passed after /adm appears in the script as a Unicode string literal.
            Assert.Contains("N'admin'", script);
            Assert.Empty(Parse(script));
        }

        [Theory]
        [InlineData("QueueService.sql", "Enqueue,Dequeue,GetRecipients,GetMessagesById,GetMessagesByRecipient,GetWaitersByRecipient,ImportRecipients,RemoveMessages,RemoveRecipients")]
        [InlineData("StateService.sql", "Save,Delete,GetLatestState,GetAllStates,UpdateFlags")]
        public void StoreScriptsCreateTheProceduresTheStoresCall(string file, string procedures)
        {
            // The store scripts are read from the Scripts folder under the test's base directory.
            var script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", file));

            Assert.Empty(procedures.Split(',').Where(name => !script.Contains("PROCEDURE [dbo].[" + name + "]")));
            Assert.Empty(Parse(script));
        }
    }
}
