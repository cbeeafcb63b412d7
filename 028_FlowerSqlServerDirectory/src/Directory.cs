/*
 * Stores and reads directory entries in SQL Server through stored procedures. Each public method
 * opens its own connection and passes the caller's roles from the authorization provider. It turns
 * the procedures' integer error results into faults or null returns. Two visitor classes map
 * type-specific columns to and from entries. Reads build an entry in stages: the main row, then
 * its ACL and any per-type lists. Get and GetChildren run those extra lists on worker tasks that
 * share the connection under a lock and carry the caller's ambient transaction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;
using Flower.Directory.Data;
using Flower.Directory.Host;
using Flower.Directory.Scripting;
using Flower.Directory.Service;
using Flower.Logging;
using Flower.Security;
using Jurassic;
using SortOrder = Flower.Directory.Data.SortOrder;

namespace Flower.SqlServerDirectory
{
  /// <summary>
  ///   Service directory implementation that uses Microsoft SQL Server as a storage.
  /// </summary>
  public class Directory : IDirectory, IProcessesDispatcherHolder
  {
    #region Private Fields

    /// <summary>
    /// Shared logger for failures inside the worker tasks that load role users, preferred
    /// processors and per-type data.
    /// </summary>
    private static readonly Log Log = LogManager.CreateLog("SqlServerDirectory");
    private readonly IAuthorizationProvider _authorizationProvider;
    private readonly IScriptEnginePool _scriptEnginePool;
    /// <summary>
    /// Resolved once in the constructor from the named connection string; each public method opens
    /// a fresh connection with it and disposes it before returning.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Either this instance or a proxy made by the directory proxy provider. It is handed to the
    /// authorization provider and to scripts as $dir, so their directory calls go through it.
    /// </summary>
    private readonly IDirectory _selfProxy;
    /// <summary>
    /// Null when the constructor was given no dispatcher.
    /// </summary>
    private readonly IProcessesDispatcher _processesDispatcher;

    #endregion

    #region Params Holder Class

    /// <summary>
    /// Fills the type-specific properties of an entry from the current row of Reader. Reader must
    /// be set before AcceptVisitor is called. One instance can serve many rows by reassigning
    /// Reader, as the single-type path of GetChildren does.
    /// </summary>
    private class SpecificFieldsReader : IDirectoryEntryVisitor
    {
      #region Public Fields

      public SqlDataReader Reader;

      #endregion

      #region IDirectoryEntryVisitor Interface

      public void Visit(Assembly assembly)
      {
        // A plain cast, so an assembly row must carry Image as binary, not NULL.
        assembly.Image = (byte[]) Reader["Image"];
      }

      /// <summary>
      /// Folders have no columns beyond the common ones.
      /// </summary>
      public void Visit(Folder folder) {}

      public void Visit(Link link)
      {
        link.Target = (string) Reader["Target"];
      }

      public void Visit(Message message)
      {
        // The as-cast turns a DBNull into null, so a NULL Data column leaves message.Data unset
        // instead of throwing. DataFormat is read only when there is data.
        byte[] rawData = Reader["Data"] as byte[];
        if (rawData != null)
        {
          message.Data = new Blob
          {
            Data = rawData,
            Format = (BlobFormat)(int)Reader["DataFormat"]
          };
        }
      }

      public void Visit(Process process)
      {
        process.Workflow = (string) Reader["Workflow"];
      }

      public void Visit(Processor processor)
      {
        // Same pattern as Message: a NULL Configuration leaves the property unset, and
        // ConfigurationFormat is then not read.
        byte[] rawData = Reader["Configuration"] as byte[];
        if (rawData != null)
        {
          processor.Configuration = new Blob
          {
            Data = rawData,
            Format = (BlobFormat)(int)Reader["ConfigurationFormat"]
          };
        }
      }

      /// <summary>
      /// Role users are not in this row; Get loads them with dbo.GetRoleUsers and GetChildren with
      /// dbo.GetRolesUsers.
      /// </summary>
      public void Visit(Role role) {}

      public void Visit(ServicesContainer serviceContainer)
      {
        byte[] rawData = Reader["Configuration"] as byte[];
        if (rawData != null)
        {
          serviceContainer.Configuration = new Blob
          {
            Data = rawData,
            Format = (BlobFormat)(int)Reader["ConfigurationFormat"]
          };
        }
      }

      public void Visit(Set set)
      {
        // Both are plain casts, so set rows must carry a MessageType string and an int Capacity.
        set.MessageType = (string) Reader["MessageType"];
        set.Capacity = (int) Reader["Capacity"];
      }

      public void Visit(State state)
      {
        // Unlike Message, State reads Data and DataFormat with plain casts, so state rows are
        // expected to have both columns non-null.
        state.Data = new Blob
        {
          Data = (byte[]) Reader["Data"],
          Format = (BlobFormat)(int)Reader["DataFormat"]
        };
      }

      public void Visit(Workflow workflow)
      {
        // PreferredProcessors is not in this row; Get and GetChildren fill it from separate
        // preferred-processor queries.
        workflow.DefinitionType = (string) Reader["DefinitionType"];
      }

      /// <summary>
      /// Info objects carry only the common fields and the type, which ReadDirectoryEntryInfo
      /// reads.
      /// </summary>
      public void Visit(DirectoryEntryInfo directoryEntryInfo) {}

      #endregion
    }

    #endregion

    #region Params Holder Class

    /// <summary>
    /// Adds the type-specific parameters of a save procedure to Command, which must be set first.
    /// Save pairs it with the procedure named after the entry's runtime type, so the parameter
    /// names here must match each dbo.Save procedure.
    /// </summary>
    private class SpecificFieldsSaver : IDirectoryEntryVisitor
    {
      #region Public Fields

      public SqlCommandBuilder Command;

      #endregion

      #region IDirectoryEntryVisitor Interface

      public void Visit(Assembly assembly)
      {
        Command
          .AddParameter("@Image", assembly.Image);
      }

      public void Visit(Folder folder) {}

      public void Visit(Link link)
      {
        Command
          .AddParameter("@Target", link.Target);
      }

      public void Visit(Message message)
      {
        // A null blob is saved as NULL Data and NULL DataFormat, which SpecificFieldsReader reads
        // back as an unset Data.
        if (message.Data == null)
        {
          Command
            .AddParameter("@Data", (byte[]) null)
            .AddParameterNull("@DataFormat");
        }
        else
        {
          Command
            .AddParameter("@Data", message.Data.Data)
            .AddParameter("@DataFormat", (int) message.Data.Format);
        }
      }

      public void Visit(Process process)
      {
        Command
          .AddParameter("@Workflow", process.Workflow);
      }

      public void Visit(Processor processor)
      {
        // A missing Configuration is saved as two NULLs, matching how the reader leaves it unset.
        if (processor.Configuration == null)
        {
          Command
            .AddParameter("@Configuration", (byte[]) null)
            .AddParameterNull("@ConfigurationFormat");
        }
        else
        {
          Command
            .AddParameter("@Configuration", processor.Configuration.Data)
            .AddParameter("@ConfigurationFormat", (int) processor.Configuration.Format);
        }
      }

      public void Visit(Role role)
      {
        // The whole users collection goes as one parameter, so role membership is written together
        // with the role row.
        Command
          .AddParameter("@Users", role.Users);
      }

      public void Visit(ServicesContainer serviceContainer)
      {
        // As for processors, a missing Configuration is saved as NULLs.
        if (serviceContainer.Configuration == null)
        {
          Command
            .AddParameter("@Configuration", (byte[]) null)
            .AddParameterNull("@ConfigurationFormat");
        }
        else
        {
          Command
            .AddParameter("@Configuration", serviceContainer.Configuration.Data)
            .AddParameter("@ConfigurationFormat", (int) serviceContainer.Configuration.Format);
        }
      }

      public void Visit(Set set)
      {
        Command
          .AddParameter("@MessageType", set.MessageType)
          .AddParameter("@Capacity", set.Capacity);
      }

      public void Visit(State state)
      {
        // state.Data is dereferenced without a check, so a State must have Data before saving, or
        // a NullReferenceException is thrown.
        Command
          .AddParameter("@Data", state.Data.Data)
          .AddParameter("@DataFormat", (int) state.Data.Format);
      }

      public void Visit(Workflow workflow)
      {
        // Preferred processors are written with the workflow, although reads fetch them with
        // separate queries.
        Command
          .AddParameter("@DefinitionType", workflow.DefinitionType)
          .AddParameter("@PreferredProcessors", workflow.PreferredProcessors);
      }

      /// <summary>
      /// Info objects are never saved, so nothing is added.
      /// </summary>
      public void Visit(DirectoryEntryInfo directoryEntryInfo) {}

      #endregion
    }

    #endregion

    #region Construction

    /// <summary>
    /// Wires the collaborators both ways: the dispatcher gets this instance as its directory, and
    /// the authorization provider gets the self proxy. Throws InvalidOperationException when
    /// settings.ConnectionStringName names no entry in the application's connection strings.
    /// </summary>
    public Directory(Settings settings, IAuthorizationProvider authorizationProvider, IScriptEnginePool scriptEnginePool, IDirectoryProxyProvider directoryProxyProvider = null, IProcessesDispatcher processesDispatcher = null)
    {
      _authorizationProvider = authorizationProvider;
      _scriptEnginePool = scriptEnginePool;
      _processesDispatcher = processesDispatcher;
      if (_processesDispatcher != null)
      {
        // The dispatcher gets this instance itself, not the proxy built below.
        _processesDispatcher.Directory = this;
      }

      ConnectionStringSettings connSettings = ConfigurationManager.ConnectionStrings[settings.ConnectionStringName];
      if (connSettings == null) {
        throw new InvalidOperationException(String.Format("Connection string '{0}' is not found.", settings.ConnectionStringName));
      }

      _connectionString = connSettings.ConnectionString;
      // The proxy is built around this instance, so calls made through it end up in these methods.
      _selfProxy = directoryProxyProvider != null ? directoryProxyProvider.MakeProxy(this) : this;
      _authorizationProvider.Directory = _selfProxy;
    }

    #endregion

    #region Privates

    /// <summary>
    /// Outside a WCF security context, where Current is null, the caller is treated as the
    /// anonymous Windows identity. Its roles are then whatever the authorization provider gives
    /// that identity.
    /// </summary>
    private static IIdentity GetCurrentUser()
    {
      return
        ServiceSecurityContext.Current == null
          ? WindowsIdentity.GetAnonymous()
          : ServiceSecurityContext.Current.WindowsIdentity;
    }

    /// <summary>
    /// Ids are exposed as "#" plus the numeric column, e.g. Id 42 becomes "#42". This is the form
    /// Save returns and the form other methods pass to Util.IdToLong. Returns its argument so each
    /// switch case can create and fill an entry in one expression.
    /// </summary>
    private static DirectoryEntry ReadCommonFields(DirectoryEntry directoryEntry, SqlDataReader reader)
    {
      directoryEntry.Id = "#" + reader["Id"];
      directoryEntry.Name = (string) reader["Name"];
      directoryEntry.CreatedOn = (DateTime) reader["CreatedOn"];
      directoryEntry.UpdatedOn = (DateTime)reader["UpdatedOn"];
      return directoryEntry;
    }

    private static DirectoryEntry ReadDirectoryEntry(SpecificFieldsReader specificFieldsReader, SqlDataReader reader)
    {
      // The Type column is stored as int. A value with no case below throws
      // ArgumentOutOfRangeException.
      var entryType = (DirectoryEntryTypes) (int) reader["Type"];
      DirectoryEntry directoryEntry;
      switch (entryType)
      {
        case DirectoryEntryTypes.Assembly:
          directoryEntry = ReadCommonFields(new Assembly(), reader);
          break;
        case DirectoryEntryTypes.Folder:
          directoryEntry = ReadCommonFields(new Folder(), reader);
          break;
        case DirectoryEntryTypes.Link:
          directoryEntry = ReadCommonFields(new Link(), reader);
          break;
        case DirectoryEntryTypes.Message:
          directoryEntry = ReadCommonFields(new Message(), reader);
          break;
        case DirectoryEntryTypes.Process:
          directoryEntry = ReadCommonFields(new Process(), reader);
          break;
        case DirectoryEntryTypes.Processor:
          directoryEntry = ReadCommonFields(new Processor(), reader);
          break;
        case DirectoryEntryTypes.Role:
          directoryEntry = ReadCommonFields(new Role(), reader);
          break;
        case DirectoryEntryTypes.ServicesContainer:
          directoryEntry = ReadCommonFields(new ServicesContainer(), reader);
          break;
        case DirectoryEntryTypes.Set:
          directoryEntry = ReadCommonFields(new Set(), reader);
          break;
        case DirectoryEntryTypes.State:
          directoryEntry = ReadCommonFields(new State(), reader);
          break;
        case DirectoryEntryTypes.Workflow:
          directoryEntry = ReadCommonFields(new Workflow(), reader);
          break;
        default:
          throw new ArgumentOutOfRangeException();
      }
      // With a null visitor only the common fields are filled. GetChildren does this for
      // mixed-type queries and fetches type-specific data afterwards through ReadApplyData.
      if (specificFieldsReader != null) {
        specificFieldsReader.Reader = reader;
        directoryEntry.AcceptVisitor(specificFieldsReader);
      }

      return directoryEntry;
    }

    /// <summary>
    /// Reads common fields plus the entry type; no type-specific data and no ACL.
    /// </summary>
    private static DirectoryEntryInfo ReadDirectoryEntryInfo(SqlDataReader reader)
    {
      var directoryEntryInfo = (DirectoryEntryInfo)ReadCommonFields(new DirectoryEntryInfo(), reader);
      directoryEntryInfo.Type = (DirectoryEntryTypes)(int) reader["Type"];
      return directoryEntryInfo;
    }

    /// <summary>
    /// Maps one ACL row; Permission is stored as an int.
    /// </summary>
    private static AccessControlEntry ReadAcl(SqlDataReader reader)
    {
      return new AccessControlEntry
      {
        Role = (string) reader["Role"],
        Permission = (Permission) (int) reader["Permission"]
      };
    }

    /// <summary>
    /// Attaches one ACL row to the entry whose Id equals "#" plus DirectoryEntryId, found by linear
    /// search. A row with no matching entry is dropped. Each call scans the list, so a batch costs
    /// up to rows times entries comparisons.
    /// </summary>
    private static void ReadApplyAcl(IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
    {
      var ace = new AccessControlEntry
      {
        Role = (string) reader["Role"],
        Permission = (Permission) (int) reader["Permission"]
      };
      var id = "#" + reader["DirectoryEntryId"];
      foreach (DirectoryEntry entry in directoryEntries)
      {
        if (entry.Id == id) {
          entry.AccessControlList.Add(ace);
          break;
        }
      }
    }

    private static void ReadApplyRoleUser(IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
    {
      var id = "#" + reader["DirectoryEntryId"];
      foreach (DirectoryEntry entry in directoryEntries)
      {
        if (entry.Id == id) {
          ((Role) entry).Users.Add((string) reader["UserName"]);
          break;
        }
      }
    }

    private static void ReadApplyWorkflowPreferredProcessor(IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
    {
      var id = "#" + reader["DirectoryEntryId"];
      foreach (DirectoryEntry entry in directoryEntries)
      {
        if (entry.Id == id) {
          ((Workflow) entry).PreferredProcessors.Add((string) reader["ProcessorName"]);
          break;
        }
      }
    }

    /// <summary>
    /// Same id lookup as the ACL version, then runs the visitor on the row. The row must carry the
    /// columns that the matched entry's type reads.
    /// </summary>
    private static void ReadApplyData(SpecificFieldsReader specificFieldsReader, IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
    {
      var id = "#" + reader["DirectoryEntryId"];
      foreach (DirectoryEntry entry in directoryEntries)
      {
        if (entry.Id == id)
        {
          specificFieldsReader.Reader = reader;
          entry.AcceptVisitor(specificFieldsReader);
          break;
        }
      }
    }

    /// <summary>
    /// Only id and name are common; any parent and role parameters are added by the caller.
    /// </summary>
    private static void AddCommonParameters(
      SqlCommandBuilder command,
      DirectoryEntry directoryEntry)
    {
      command
        .AddParameter("@PathOrId", directoryEntry.Id)
        .AddParameter("@Name", directoryEntry.Name);
    }

    #endregion

    #region IProcessesDispatcherHolder Members

    /// <summary>
    /// The dispatcher given to the constructor, which may be null.
    /// </summary>
    public IProcessesDispatcher ProcessesDispatcher {
      get { return _processesDispatcher; }
    }

    #endregion

    #region IDirectory Members

    public string GetPathById(string id)
    {
      long longId;
      try {
        // Any exception from parsing is replaced by an InvalidArgument fault, so callers never see
        // the parser's own exception type.
        longId = Util.IdToLong(id);
      }
      catch (Exception)
      {
        throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.InvalidArgument}, "Invalid id format");
      }
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          string path =
            command
              .SetText("dbo.GetPathById")
              .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
              .AddParameter("@Id", longId)
              .ExecuteStringFunction();
          // A null path from the procedure is reported as NoSuchEntry rather than returned.
          if (path == null) {
            throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.NoSuchEntry}, "Entry with the specified id doesn't exist.");
          }
          return path;
        }
      }
    }

    /// <summary>
    /// Appends to the entry's existing list without clearing it, so loading twice for one entry
    /// duplicates its entries. The connection must already be open.
    /// </summary>
    private static void LoadAcl(SqlConnection connection, DirectoryEntry directoryEntry)
    {
      var id = Util.IdToLong(directoryEntry.Id);
      using (var command = new SqlCommandBuilder(connection))
      {
        command
          .SetText("dbo.GetAccessControlList")
          .AddParameter("@Id", id);
        IEnumerable<AccessControlEntry> acl = command.ExecuteReader(ReadAcl);
        foreach (AccessControlEntry ace in acl) {
          directoryEntry.AccessControlList.Add(ace);
        }
      }
    }

    /// <summary>
    /// Returns null when the procedure fails with result 1 or 2 or yields no row; other error
    /// results propagate. After the main row it loads the ACL, plus users for a role or preferred
    /// processors for a workflow, before returning.
    /// </summary>
    public DirectoryEntry Get(string what)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          command
            .SetText("dbo.GetDirectoryEntry")
            .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
            .AddParameter("@PathOrId", what);
          DirectoryEntry directoryEntry;
          try
          {
            // A fresh visitor fills the type-specific fields from the same row.
            directoryEntry = command
              .ExecuteSingleRow(
                rdr => ReadDirectoryEntry(new SpecificFieldsReader(), rdr)
              );
          }
          catch (SqlCommandErrorResultException exception)
          {
            if (exception.Result == 1 || exception.Result == 2) {
              return null;
            }
            throw;
          }
          if (directoryEntry == null) {
            return null;
          }

          // Role users and workflow preferred processors load on a worker task while the ACL loads
          // here. Both use the same connection, which runs one command at a time, so each takes a
          // lock on it.
          Task loadRestTask = null;
          // Captured here because the ambient transaction is held per thread. The worker tasks
          // below install it while they run so their commands run under the caller's transaction
          // context, then restore the pool thread's previous value.
          Transaction currentTransaction = Transaction.Current;
          if (directoryEntry is Role)
          {
            var role = (Role) directoryEntry;
            loadRestTask = Task.Factory.StartNew(
              () => {
                Transaction previousTransaction = Transaction.Current;
                Transaction.Current = currentTransaction;
                try {
                  try {
                    // The lock is held for the whole command, including reading its rows, so the
                    // ACL query below cannot interleave with it.
                    lock (connection)
                    using (var cmduser = new SqlCommandBuilder(connection))
                    {
                      cmduser
                        .SetText("dbo.GetRoleUsers")
                        .AddParameter("@Id", Util.IdToLong(directoryEntry.Id));
                      IEnumerable<string> users = cmduser.ExecuteReader(rdr => rdr.GetString(0));
                      foreach (string user in users) {
                        role.Users.Add(user);
                      }
                    }
                  }
                  catch (Exception ex) {
                    Log.Error("Failed to load users of a role.", ex);
                    // Rethrown so the task ends faulted and the failure is seen by the wait below.
                    throw;
                  }
                }
                finally {
                  Transaction.Current = previousTransaction;
                }
              }
            );
          }
          else if (directoryEntry is Workflow)
          {
            var wf = (Workflow) directoryEntry;
            loadRestTask = Task.Factory.StartNew(
              () => {
                Transaction previousTransaction = Transaction.Current;
                Transaction.Current = currentTransaction;
                try {
                  try {
                    lock (connection)
                    using (var processorsCommand = new SqlCommandBuilder(connection))
                    {
                      processorsCommand
                        .SetText("dbo.GetWorkflowPreferredProcessors")
                        .AddParameter("@Id", Util.IdToLong(directoryEntry.Id));
                      IEnumerable<string> processors = processorsCommand.ExecuteReader(rdr => rdr.GetString(0));
                      foreach (string proc in processors) {
                        wf.PreferredProcessors.Add(proc);
                      }
                    }
                  }
                  catch (Exception ex) {
                    Log.Error("Failed to load preferred processors of a workflow.", ex);
                    throw;
                  }
                }
                finally {
                  Transaction.Current = previousTransaction;
                }
              }
            );
          }

          // An ACL failure is held rather than thrown at once, so the method still waits for the
          // worker task before the connection is disposed.
          Exception exceptionOccurredDuringLoading = null;
          try {
            lock (connection)
              LoadAcl(connection, directoryEntry);
          }
          catch (Exception ex) {
            exceptionOccurredDuringLoading = ex;
          }

          if (loadRestTask != null) {
            // Must finish before the using block ends, since the task still uses the connection.
            loadRestTask.Wait();

            if (loadRestTask.Exception != null) {
              throw new DataException("Parallel loading failed.", loadRestTask.Exception);
            }
          }

          // The ACL failure is reported only after the worker task has finished.
          if (exceptionOccurredDuringLoading != null) {
            throw new DataException("ACL loading failed.", exceptionOccurredDuringLoading);
          }

          return directoryEntry;
        }
      }
    }

    /// <summary>
    /// Only result 1 becomes null here; other error results propagate. The ACL is then loaded on
    /// the same connection; info objects have no role users or preferred processors to load.
    /// </summary>
    public DirectoryEntryInfo GetInfo(string what)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          command
            .SetText("dbo.GetInfo")
            .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
            .AddParameter("@PathOrId", what);
          DirectoryEntryInfo directoryEntryInfo;
          try {
            directoryEntryInfo = command.ExecuteSingleRow(ReadDirectoryEntryInfo);
          }
          catch (SqlCommandErrorResultException exception)
          {
            if (exception.Result == 1) {
              return null;
            }
            throw;
          }
          if (directoryEntryInfo == null) {
            return null;
          }

          LoadAcl(connection, directoryEntryInfo);
          return directoryEntryInfo;
        }
      }
    }

    /// <summary>
    /// Picks a procedure by name from the type filter, paging and sort, reads the child rows, then
    /// adds ACLs and type-specific lists in batches by id. Follow-up queries run on worker tasks
    /// sharing this connection, while the ACL batch runs on the calling thread.
    /// </summary>
    public IList<DirectoryEntry> GetChildren(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit)
    {
      var children = new List<DirectoryEntry>();
      // A single-bit filter means one entry type; any other value selects the mixed-type
      // procedures that take @Type.
      bool isSingleEntryType = Util.IsSingleBit((int)entryTypes);
      bool limited = limit > offset; // @Offset + @Limit always > @Offset if there's no overflow
      bool paged = offset > 0 || limited;
      // Examples: Workflow alone with offset 10 and limit 30 sets both flags and gives
      // "dbo.GetWorkflowChildrenOffsetLimit" plus the property and order names. Folder|Message
      // with offset 0 and limit 0 gives "dbo.GetChildrenInfo" plus property and order. Offset 5
      // with limit 0 adds only "Offset".
      string procName =
        "dbo.Get" +
        (isSingleEntryType ? entryTypes.ToString() : string.Empty) +
        "Children" +
        (isSingleEntryType ? string.Empty : "Info") +
        (paged ? "Offset" : string.Empty) +
        (limited ? "Limit" : string.Empty) +
        property.ToString() +
        order.ToString();

      using (var connection = new SqlConnection(_connectionString))
      {
        // Taken before any task starts so every worker can install the caller's ambient
        // transaction.
        Transaction transaction = Transaction.Current;
        connection.Open();
        var tasks = new List<Task>();
        using (var command = new SqlCommandBuilder(connection))
        {
          command
            .SetText(procName)
            .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
            .AddParameter("@Parent", parent);
          if (!isSingleEntryType) {
            command
              .AddParameter("@Type", (int)entryTypes);
          }
          if (paged) {
            command
              .AddParameter("@Offset", offset);
          }
          if (limited) {
            command
              .AddParameter("@Limit", limit);
          }
          // Only single-type results are read with type-specific fields; for mixed types a null
          // visitor leaves those for the per-type data queries.
          SpecificFieldsReader specificFieldsReader = isSingleEntryType ? new SpecificFieldsReader() : null;
          // Groups ids by type as rows arrive. For example, two folders and a workflow give Folder
          // with two ids and Workflow with one. The mixed-type branch uses it to send one
          // follow-up query per type.
          var typeIdMap = new Dictionary<DirectoryEntryTypes, List<long>>();
          try {
            children.AddRange(
              command.ExecuteReader(
                rdr =>
                {
                  var type = (DirectoryEntryTypes)(int)rdr["Type"];
                  List<long> ids;
                  if (!typeIdMap.TryGetValue(type, out ids))
                  {
                    ids = new List<long>();
                    typeIdMap.Add(type, ids);
                  }
                  // An unboxing cast, so the Id column must come back as a 64-bit integer.
                  ids.Add((long) rdr["Id"]);
                  return ReadDirectoryEntry(specificFieldsReader, rdr);
                }
              )
            );
          }
          catch (SqlCommandErrorResultException e)
          {
            // A result of 1 or less is swallowed, and the method carries on with whatever rows
            // were read.
            if (e.Result > 1)
              throw;
          }
          // With no children there is nothing to follow up, so no empty id lists are sent.
          if (children.Count == 0) {
            return children;
          }

          if (!isSingleEntryType) {
            foreach (var typeIdPair in typeIdMap)
            {
              // Declared inside the loop, so each task closure captures its own type name and id
              // list.
              string entryTypeName = typeIdPair.Key.ToString();
              IEnumerable<long> ids = typeIdPair.Value;
              // Folders need no further data. Roles get users instead of a data query. Every other
              // type, e.g. Message, calls dbo.GetMessageData with its own ids.
              if (typeIdPair.Key != DirectoryEntryTypes.Folder && typeIdPair.Key != DirectoryEntryTypes.Role) {
                // Each task runs on the same open connection as the ACL query on the calling
                // thread. A lock on the connection keeps the commands on it from overlapping.
                tasks.Add(Task.Factory.StartNew(() =>
                {
                  Transaction previousTransaction = Transaction.Current;
                  Transaction.Current = transaction;
                  try {
                    try {
                      // Row callbacks run while this lock is held. Tasks that update entries in
                      // the shared children list therefore never run at the same time, and none
                      // overlaps the ACL read.
                      lock (connection)
                      using (var dataCommand = new SqlCommandBuilder(connection))
                      {
                        dataCommand
                          .SetText("dbo.Get" + entryTypeName + "Data")
                          .AddParameter("@Ids", ids)
                          .ExecuteReaderWithAction(rdr => ReadApplyData(new SpecificFieldsReader(), children, rdr));
                      }
                    }
                    catch (Exception ex) {
                      Log.Error("Failed to load directory entry data.", ex);
                      throw;
                    }
                  }
                  finally {
                    Transaction.Current = previousTransaction;
                  }
                }));
              }
              else if (typeIdPair.Key == DirectoryEntryTypes.Role) {
                tasks.Add(Task.Factory.StartNew(
                  () =>
                  {
                    Transaction previousTransaction = Transaction.Current;
                    Transaction.Current = transaction;
                    try {
                      try {
                        lock (connection)
                        using (var dataCommand = new SqlCommandBuilder(connection))
                        {
                          dataCommand
                            .SetText("dbo.GetRolesUsers")
                            .AddParameter("@Ids", ids)
                            .ExecuteReaderWithAction(rdr => ReadApplyRoleUser(children, rdr));
                        }
                      }
                      catch (Exception ex) {
                        Log.Error("Failed to load users of roles.", ex);
                        throw;
                      }
                    }
                    finally {
                      Transaction.Current = previousTransaction;
                    }
                  }
                ));
              }
              // A separate if, not an else: a workflow group gets both its data task and a
              // preferred-processors task.
              if (typeIdPair.Key == DirectoryEntryTypes.Workflow)
              {
                tasks.Add(Task.Factory.StartNew(
                  () =>
                  {
                    Transaction previousTransaction = Transaction.Current;
                    Transaction.Current = transaction;
                    try {
                      try {
                        lock (connection)
                        using (var dataCommand = new SqlCommandBuilder(connection))
                        {
                          dataCommand
                            .SetText("dbo.GetWorkflowsPreferredProcessors")
                            .AddParameter("@Ids", ids)
                            .ExecuteReaderWithAction(rdr => ReadApplyWorkflowPreferredProcessor(children, rdr));
                        }
                      }
                      catch (Exception ex) {
                        Log.Error("Failed to load preferred processors of workflows.", ex);
                        throw;
                      }
                    }
                    finally {
                      Transaction.Current = previousTransaction;
                    }
                  }
                ));
              }
            }
          }
          else
          {
            // With one type the rows already carry type-specific fields. Only roles and workflows
            // still need their lists, keyed by every child's id.
            if (entryTypes == DirectoryEntryTypes.Role) {
              tasks.Add(Task.Factory.StartNew(() => {
                Transaction previousTransaction = Transaction.Current;
                Transaction.Current = transaction;
                try {
                  try {
                    lock (connection)
                    using (var cmduser = new SqlCommandBuilder(connection))
                    {
                      cmduser
                        .SetText("dbo.GetRolesUsers")
                        .AddParameter("@Ids", children.Select(c => Util.IdToLong(c.Id)))
                        .ExecuteReaderWithAction(rdr => ReadApplyRoleUser(children, rdr));
                    }
                  }
                  catch (Exception ex) {
                    Log.Error("Failed to load users of roles.", ex);
                    throw;
                  }
                }
                finally {
                  Transaction.Current = previousTransaction;
                }
              }));
            }
            else if (entryTypes == DirectoryEntryTypes.Workflow) {
              tasks.Add(Task.Factory.StartNew(() => {
                Transaction previousTransaction = Transaction.Current;
                Transaction.Current = transaction;
                try {
                  try {
                    lock (connection)
                    using (var processorsCommand = new SqlCommandBuilder(connection))
                    {
                      processorsCommand
                        .SetText("dbo.GetWorkflowsPreferredProcessors")
                        .AddParameter("@Ids", children.Select(c => Util.IdToLong(c.Id)))
                        .ExecuteReaderWithAction(rdr => ReadApplyWorkflowPreferredProcessor(children, rdr));
                    }
                  }
                  catch (Exception ex) {
                    Log.Error("Failed to load preferred processors of workflows.", ex);
                    throw;
                  }
                }
                finally {
                  Transaction.Current = previousTransaction;
                }
              }));
            }
          }
        }

        // ACLs load on this thread while the tasks run, under the same lock. The finally block
        // waits for every task even if the ACL query throws, so no task is left using the
        // connection after it is disposed.
        try {
          lock (connection)
          using (var aclCommand = new SqlCommandBuilder(connection))
          {
            // One batch fetches ACL rows for all children, and each row is attached by id.
            aclCommand
              .SetText("dbo.GetAccessControlLists")
              .AddParameter("@Ids", children.Select(ent => Util.IdToLong(ent.Id)))
              .ExecuteReaderWithAction(rdr => ReadApplyAcl(children, rdr));
          }
        }
        finally {
          foreach (Task task in tasks) {
            task.Wait();
          }
        }
        return children;
      }
    }

    public IList<DirectoryEntryInfo> GetChildrenInfo(string parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, long offset, long limit)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        var children = new List<DirectoryEntryInfo>();
        bool limited = limit > offset; // @Offset + @Limit always > @Offset if there's no overflow
        bool paged = offset > 0 || limited;
        string procName =
          "dbo.GetChildrenInfo" +
          (paged ? "Offset" : string.Empty) +
          (limited ? "Limit" : string.Empty) +
          property.ToString() +
          order.ToString();
        using (var command = new SqlCommandBuilder(connection))
        {
          command
            .SetText(procName)
            .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
            .AddParameter("@Parent", parent)
            .AddParameter("@Type", (int)entryTypes);
          if (paged) {
            command.AddParameter("@Offset", offset);
          }
          if (limited) {
            command.AddParameter("@Limit", limit);
          }
          try {
            children.AddRange(command.ExecuteReader(ReadDirectoryEntryInfo));
          }
          catch (SqlCommandErrorResultException e)
          {
            // As in GetChildren, a result of 1 or less is swallowed and the rows read so far are
            // kept.
            if (e.Result > 1)
              throw;
          }
          if (children.Count == 0) {
            return children;
          }
        }

        // Runs only after the listing command is disposed, so the two commands never share the
        // connection at once.
        using (var aclCommand = new SqlCommandBuilder(connection))
        {
          aclCommand
            .SetText("dbo.GetAccessControlLists")
            .AddParameter("@Ids", children.Select(ent => Util.IdToLong(ent.Id)))
            .ExecuteReaderWithAction(rdr => ReadApplyAcl(children, rdr));
        }

        return children;
      }
    }

    /// <summary>
    /// Counts children matching the type flags; paging and sorting do not apply.
    /// </summary>
    public long CountChildren(string parent, DirectoryEntryTypes entryTypes)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          return command
            .SetText("dbo.CountChildren")
            .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
            .AddParameter("@Parent", parent)
            .AddParameter("@Type", (int) entryTypes)
            .ExecuteLong();
        }
      }
    }

    public DirectoryEntry GetAncestor(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          DirectoryEntry directoryEntry;
          try {
            directoryEntry = command
              .SetText("dbo.GetAncestor")
              .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
              .AddParameter("@PathOrId", child)
              .AddParameter("@N", n)
              .AddParameter("@TypeFilter", (int)ancestorEntryTypes)
              .ExecuteSingleRow(rdr => ReadDirectoryEntry(new SpecificFieldsReader(), rdr));
          }
          catch (SqlCommandErrorResultException exception) {
            if (exception.Result == 1) {
              return null;
            }
            throw;
          }
          if (directoryEntry == null) {
            return null;
          }

          LoadAcl(connection, directoryEntry);
          return directoryEntry;
        }
      }
    }

    /// <summary>
    /// Info counterpart of GetAncestor with the same parameters and result handling; it reads only
    /// common fields, the type and the ACL.
    /// </summary>
    public DirectoryEntryInfo GetAncestorInfo(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          DirectoryEntryInfo directoryEntryInfo;
          try {
            directoryEntryInfo = command
              .SetText("dbo.GetAncestorInfo")
              .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
              .AddParameter("@PathOrId", child)
              .AddParameter("@N", n)
              .AddParameter("@TypeFilter", (int)ancestorEntryTypes)
              .ExecuteSingleRow(ReadDirectoryEntryInfo);
          }
          catch (SqlCommandErrorResultException exception) {
            if (exception.Result == 1) {
              return null;
            }
            throw;
          }
          if (directoryEntryInfo == null) {
            return null;
          }

          LoadAcl(connection, directoryEntryInfo);
          return directoryEntryInfo;
        }
      }
    }

    /// <summary>
    /// The procedure name comes from the entry's runtime type, e.g. a Message goes to
    /// dbo.SaveMessage, so each concrete type needs a matching procedure. Returns the stored id in
    /// "#" form, e.g. "#57" when the new id is 57.
    /// </summary>
    public string Save(string parent, DirectoryEntry entry)
    {
      long newId;
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          command
            .SetText("dbo.Save" + entry.GetType().Name)
            .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
            .AddParameter("@Parent", parent);
          AddCommonParameters(command, entry);
          entry.AcceptVisitor(new SpecificFieldsSaver { Command = command });
          try {
            // newId is taken from the call naming @NewId and is needed before the ACL can be
            // saved.
            newId = command.ExecuteLongOutParamProcedure("@NewId");
          }
          catch (SqlCommandErrorResultException exception)
          {
            // Save's codes: 1 missing parent, 2 missing entry, 3 access denied, 4 duplicate name;
            // any other result is rethrown unchanged.
            switch (exception.Result)
            {
              case 1:
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.NoSuchEntry}, "Parent entry with the specified id or path doesn't exist.");
              case 2:
                throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.NoSuchEntry }, "Entry with the specified id or path doesn't exist.");
              case 3:
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.AccessDenied}, "You have no permission to perform the operation.");
              case 4:
                throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.DuplicateName }, "Parent entry already contains an entry with the same name.");
              default:
                throw;
            }
          }
        }

        // The ACL is written after the entry on the same connection, keyed by the new id, and the
        // whole list is passed at once. Both commands run under whatever ambient transaction the
        // connection enlisted in when opened.
        using (var aclSaver = new SqlCommandBuilder(connection))
        {
          aclSaver
            .SetText("dbo.SaveAccessControlList")
            .AddParameter("@DirectoryEntryId", newId)
            .AddParameter("@AccessControlList", entry.AccessControlList)
            .Execute();
        }

        // The authorization provider supplies @UserRoles for later calls, so role changes make it
        // reload.
        if (entry is Role) {
          _authorizationProvider.RefreshRoles();
        }
      }
      return "#" + newId;
    }

    public void Move(string what, string where)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          try {
            command
              .SetText("dbo.MoveDirectoryEntry")
              .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
              .AddParameter("@What", what)
              .AddParameter("@Where", where)
              .Execute();
          }
          catch (SqlCommandErrorResultException exception)
          {
            // Move's codes differ from Save's: 1 NoSuchEntry, 2 AccessDenied, 3 DuplicateName.
            switch (exception.Result)
            {
              case 1:
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.NoSuchEntry}, "Entry with the specified id or path doesn't exist.");
              case 2:
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.AccessDenied}, "You have no permission to perform the operation.");
              case 3:
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.DuplicateName}, "Parent entry already contains an entry with the same name.");
              default:
                throw;
            }
          }
        }
      }

      // Checks the argument strings as given: only arguments starting with "/Roles" trigger a
      // refresh, and an id such as "#12" does not. Runs after the connection is closed.
      if (what.StartsWith("/Roles") || where.StartsWith("/Roles")) {
        _authorizationProvider.RefreshRoles();
      }
    }

    public void Remove(string what)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          try {
            command
              .SetText("dbo.RemoveDirectoryEntry")
              .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
              .AddParameter("@PathOrId", what)
              .Execute();
          }
          catch (SqlCommandErrorResultException exception)
          {
            // Result 1 is ignored, so the call returns normally; 2 becomes AccessDenied.
            switch (exception.Result) {
              case 2:
                throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.AccessDenied}, "You have no permission to perform the operation.");
              case 1:
                break;
              default:
                // Results above 2 are rethrown; results of zero or less reach the break.
                if (exception.Result > 1)
                  throw;

                break;
            }
          }
        }
      }

      // The same string-prefix rule as Move decides whether roles are refreshed.
      if (what.StartsWith("/Roles")) {
        _authorizationProvider.RefreshRoles();
      }
    }

    public bool Exists(string what, DateTime timestamp)
    {
      using (var connection = new SqlConnection(_connectionString))
      {
        connection.Open();
        using (var command = new SqlCommandBuilder(connection))
        {
          // Any nonzero int from the procedure means true; the timestamp is passed through as
          // @Timestamp.
          return
            command
              .SetText("dbo.DirectoryEntryExists")
              .AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
              .AddParameter("@PathOrId", what)
              .AddParameter("@Timestamp", timestamp)
              .ExecuteInt() != 0;
        }
      }
    }

    public ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args)
    {
      // Copies the ambient isolation level because a Required scope joining an existing
      // transaction must ask for that same level, or TransactionScope throws. ReadCommitted is
      // used when there is no ambient transaction, with a one-minute timeout.
      var options = new TransactionOptions
      {
        IsolationLevel = Transaction.Current == null ? System.Transactions.IsolationLevel.ReadCommitted : Transaction.Current.IsolationLevel,
        Timeout = TimeSpan.FromMinutes(1),
      };
      // Engines are pooled per user name; this one is returned in the finally block whatever the
      // script does.
      ScriptEngine engine = _scriptEnginePool.GetScriptEngine(GetCurrentUser().Name);
      using (var transactionScope = new TransactionScope(TransactionScopeOption.Required, options))
      {
        try
        {
          // Scripts reach the directory only through the self proxy, so their calls take the same
          // path as outside callers.
          engine.SetGlobalValue("$dir", new DirectoryObject(engine, _selfProxy));
          engine.SetGlobalValue("$in", JsConvert.ScriptParamsToObject(engine, args));
          engine.SetGlobalValue("$out", engine.Object.Construct());
          engine.Execute(script);
          // ToList forces the conversion before the engine goes back to the pool.
          ICollection<ScriptParameter> output = JsConvert.ObjectToScriptParams(engine.GetGlobalValue<Jurassic.Library.ObjectInstance>("$out")).ToList();
          // Completed only after the output is built. Any exception leaves the scope incomplete,
          // so its disposal rolls back what the script did through $dir.
          transactionScope.Complete();
          return output;
        }
        catch (JavaScriptException exception) {
          // Only JavaScriptException becomes a ScriptExecutionError fault carrying the script's
          // message; other exceptions propagate unchanged.
          throw new FaultException<DirectoryFault>(new DirectoryFault {Code = DirectoryFaultCode.ScriptExecutionError}, exception.Message);
        }
        finally {
          // Looks up the user again so the engine goes back under the same user name it was taken
          // with.
          _scriptEnginePool.ReturnScriptEngine(GetCurrentUser().Name, engine);
        }
      }
    }

    #endregion
  }
}
