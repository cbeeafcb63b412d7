/*
 * Implements the directory service on SQL Server. Each public operation opens its own connection
 * from the configured connection string and calls a dbo stored procedure, usually passing the
 * caller's roles. It then turns the procedure's error result codes into DirectoryFault faults,
 * null returns or ignored outcomes. ReadDirectoryEntry builds entries by picking the concrete type
 * from the Type column, filling the common columns, and then letting the SpecificFieldsReader
 * visitor fill the type-specific ones; SpecificFieldsSaver does the reverse for Save. Follow-up
 * queries for ACLs, role users, preferred processors and per-type data can run on tasks that share
 * one connection, take turns by locking it, and carry the ambient transaction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Transactions;
using Flower.Directory.Host;
using Flower.Directory.Scripting;
using Flower.Logging;
using Flower.Security;
using Flower.Services;
using Flower.Services.Data;
using SortOrder = Flower.Services.Data.SortOrder;

namespace Flower.SqlServer.Directory
{
	public class Directory : IDirectory, IProcessesDispatcherHolder
	{
		/// <summary>
		/// Visitor that copies type-specific columns from the current row of Reader into an entry.
		/// Reader must be assigned before AcceptVisitor is called, because each Visit reads from
		/// whatever row the reader is on at that moment.
		/// </summary>
		private class SpecificFieldsReader : IDirectoryEntryVisitor
		{
			public SqlDataReader Reader;

			public void Visit(Assembly assembly)
			{
				assembly.Image = (byte[]) Reader["Image"];
			}

			public void Visit(Folder folder)
			{
			}

			public void Visit(Link link)
			{
				link.Target = (string) Reader["Target"];
			}

			public void Visit(Message message)
			{
				// A database NULL comes back as DBNull.Value, so "as byte[]" yields null and the
				// entry's Data stays unset instead of the cast throwing.
				var data = Reader["Data"] as byte[];
				if (data != null)
				{
					// DataFormat is read only when Data is present, so a row with NULL data never
					// has its format column cast.
					message.Data = new Blob { Data = data, Format = (BlobFormat) (int) Reader["DataFormat"] };
				}
			}

			public void Visit(Process process)
			{
				process.Workflow = (string) Reader["Workflow"];
			}

			public void Visit(Processor processor)
			{
				// Same NULL handling as Message: configuration and its format are read together or
				// not at all.
				var configuration = Reader["Configuration"] as byte[];
				if (configuration != null)
				{
					processor.Configuration = new Blob { Data = configuration, Format = (BlobFormat) (int) Reader["ConfigurationFormat"] };
				}
			}

			public void Visit(Role role)
			{
			}

			public void Visit(ServiceContainer serviceContainer)
			{
				var configuration = Reader["Configuration"] as byte[];
				if (configuration != null)
				{
					serviceContainer.Configuration = new Blob { Data = configuration, Format = (BlobFormat) (int) Reader["ConfigurationFormat"] };
				}
			}

			public void Visit(Set set)
			{
				set.MessageType = (string) Reader["MessageType"];
				set.Capacity = (int) Reader["Capacity"];
			}

			public void Visit(State state)
			{
				// Unlike Message, State reads Data and DataFormat with direct casts and has no
				// null branch.
				state.Data = new Blob { Data = (byte[]) Reader["Data"], Format = (BlobFormat) (int) Reader["DataFormat"] };
			}

			public void Visit(Workflow workflow)
			{
				workflow.DefinitionType = (string) Reader["DefinitionType"];
			}

			public void Visit(DirectoryEntryInfo directoryEntryInfo)
			{
			}
		}


		/// <summary>
		/// Visitor that appends the type-specific parameters for the dbo.Save&lt;Type&gt; procedure
		/// chosen in Save. Command must be set before AcceptVisitor, and the parameter names must
		/// match those the procedure declares.
		/// </summary>
		private class SpecificFieldsSaver : IDirectoryEntryVisitor
		{
			public SqlCommandBuilder Command;

			public void Visit(Assembly assembly)
			{
				Command.AddParameter("@Image", assembly.Image);
			}

			public void Visit(Folder folder)
			{
			}

			public void Visit(Link link)
			{
				Command.AddParameter("@Target", link.Target);
			}

			public void Visit(Message message)
			{
				if (message.Data == null)
				{
					// A missing message body is sent as a NULL @Data together with a NULL
					// @DataFormat, so the two columns stay consistent.
					Command.AddParameter("@Data", (byte[]) null).AddParameterNull("@DataFormat");
					return;
				}
				Command.AddParameter("@Data", message.Data.Data).AddParameter("@DataFormat", (int) message.Data.Format);
			}

			public void Visit(Process process)
			{
				Command.AddParameter("@Workflow", process.Workflow);
			}

			public void Visit(Processor processor)
			{
				if (processor.Configuration == null)
				{
					Command.AddParameter("@Configuration", (byte[]) null).AddParameterNull("@ConfigurationFormat");
					return;
				}
				Command.AddParameter("@Configuration", processor.Configuration.Data).AddParameter("@ConfigurationFormat", (int) processor.Configuration.Format);
			}

			public void Visit(Role role)
			{
				// Role users go to the procedure as one typed string-list parameter rather than
				// through a separate command.
				Command.AddParameter<string>("@Users", role.Users);
			}

			public void Visit(ServiceContainer serviceContainer)
			{
				// As for Processor, a null configuration is sent as two NULL parameters.
				if (serviceContainer.Configuration == null)
				{
					Command.AddParameter("@Configuration", (byte[]) null).AddParameterNull("@ConfigurationFormat");
					return;
				}
				Command.AddParameter("@Configuration", serviceContainer.Configuration.Data).AddParameter("@ConfigurationFormat", (int) serviceContainer.Configuration.Format);
			}

			public void Visit(Set set)
			{
				Command.AddParameter("@MessageType", set.MessageType).AddParameter("@Capacity", set.Capacity);
			}

			public void Visit(State state)
			{
				// State always sends its data; state.Data is dereferenced without a null check.
				Command.AddParameter("@Data", state.Data.Data).AddParameter("@DataFormat", (int) state.Data.Format);
			}

			public void Visit(Workflow workflow)
			{
				// PreferredProcessors is sent with the workflow in the same save call, as a typed
				// string list.
				Command.AddParameter("@DefinitionType", workflow.DefinitionType).AddParameter<string>("@PreferredProcessors", workflow.PreferredProcessors);
			}

			public void Visit(DirectoryEntryInfo directoryEntryInfo)
			{
			}
		}


		/// <summary>
		/// A single log shared by all instances; it records follow-up query failures before they
		/// are rethrown or turned into faults.
		/// </summary>
		private static readonly Log Log = LogManager.CreateLog("SqlServer.Directory");

		private readonly IAuthorizationProvider _authorizationProvider;
		private readonly string _connectionString;
		/// <summary>
		/// Either this instance or a proxy around it. The script runner and the authorization
		/// provider receive it so that their calls back into the directory go through the proxy.
		/// </summary>
		private readonly IDirectory _selfProxy;
		private readonly ScriptRunner _scriptRunner;
		private readonly IProcessesDispatcher _processesDispatcher;


		public IProcessesDispatcher ProcessesDispatcher
		{
			get { return _processesDispatcher; }
		}


		/// <summary>
		/// Outside a WCF security context (for example, an in-process call) the caller is treated
		/// as the anonymous Windows identity. Role lookups and script runs then use that identity.
		/// </summary>
		private static System.Security.Principal.IIdentity GetCurrentUser()
		{
			return ServiceSecurityContext.Current == null
				? System.Security.Principal.WindowsIdentity.GetAnonymous()
				: ServiceSecurityContext.Current.WindowsIdentity;
		}


		public Directory(Settings settings, IAuthorizationProvider authorizationProvider, IScriptEnginePool scriptEnginePool,
			IDirectoryProxyProvider directoryProxyProvider = null, IProcessesDispatcher processesDispatcher = null)
		{
			_authorizationProvider = authorizationProvider;
			// With no proxy provider, the directory uses itself as its own proxy.
			_selfProxy = directoryProxyProvider == null ? this : directoryProxyProvider.MakeProxy(this);
			_scriptRunner = new ScriptRunner(scriptEnginePool, _selfProxy);
			_processesDispatcher = processesDispatcher;

			// The dispatcher is linked to this instance itself, not to _selfProxy.
			if (_processesDispatcher != null) _processesDispatcher.Directory = this;

			// The connection string is looked up by name in the application configuration. A
			// missing entry throws here, but only after the script runner and dispatcher have
			// already been set up.
			var connectionStringSetting = ConfigurationManager.ConnectionStrings[settings.ConnectionStringName];
			if (connectionStringSetting == null)
			{
				throw new InvalidOperationException(
					string.Format("Connection string '{0}' not found.", settings.ConnectionStringName));
			}

			_connectionString = connectionStringSetting.ConnectionString;

			// Set last, once the connection string is known to exist.
			_authorizationProvider.Directory = _selfProxy;
		}


		private static DirectoryEntry ReadCommonFields(DirectoryEntry directoryEntry, SqlDataReader reader)
		{
			// Ids leave the class as "#" followed by the database number, e.g. Id 42 becomes
			// "#42". The ReadApply* helpers rebuild the same form to match rows to entries.
			directoryEntry.Id = "#" + reader["Id"];
			directoryEntry.Name = (string) reader["Name"];
			directoryEntry.CreatedOn = (DateTime) reader["CreatedOn"];
			directoryEntry.UpdatedOn = (DateTime) reader["UpdatedOn"];
			return directoryEntry;
		}


		/// <summary>
		/// Builds an entry from the current row. The Type column picks the concrete class and
		/// ReadCommonFields fills Id, Name and the timestamps. Type-specific columns are read only
		/// when specificFieldsReader is non-null; GetChildren passes null for mixed-type queries,
		/// whose rows lack those columns, and fills them later through ReadApplyData.
		/// </summary>
		private static DirectoryEntry ReadDirectoryEntry(SpecificFieldsReader specificFieldsReader, SqlDataReader reader)
		{
			DirectoryEntry directoryEntry;
			switch ((DirectoryEntryTypes) (int) reader["Type"])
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
				case DirectoryEntryTypes.ServiceContainer:
					directoryEntry = ReadCommonFields(new ServiceContainer(), reader);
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
					// A Type value that matches none of the listed kinds stops the whole read.
					throw new ArgumentOutOfRangeException();
			}
			if (specificFieldsReader != null)
			{
				specificFieldsReader.Reader = reader;
				directoryEntry.AcceptVisitor(specificFieldsReader);
			}
			return directoryEntry;
		}


		private static DirectoryEntryInfo ReadDirectoryEntryInfo(SqlDataReader reader)
		{
			// Info rows carry only the common columns plus the type code, which is kept as a value
			// rather than used to choose a class.
			var info = (DirectoryEntryInfo) ReadCommonFields(new DirectoryEntryInfo(), reader);
			info.Type = (DirectoryEntryTypes) (int) reader["Type"];
			return info;
		}


		private static AccessControlEntry ReadAcl(SqlDataReader reader)
		{
			return new AccessControlEntry
			{
				Role = (string) reader["Role"],
				Permission = (Permission) (int) reader["Permission"]
			};
		}


		/// <summary>
		/// Attaches one ACL row to its entry. It searches linearly for the entry whose id equals
		/// "#"+DirectoryEntryId and adds the entry to the first match only. A row whose id matches
		/// no entry is dropped silently. Cost is one scan of the list per row.
		/// </summary>
		private static void ReadApplyAcl(IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
		{
			var acl = new AccessControlEntry
			{
				Role = (string) reader["Role"],
				Permission = (Permission) (int) reader["Permission"]
			};
			var parentId = "#" + reader["DirectoryEntryId"];
			foreach (var directoryEntry in directoryEntries)
			{
				if (directoryEntry.Id == parentId)
				{
					directoryEntry.AccessControlList.Add(acl);
					break;
				}
			}
		}


		/// <summary>
		/// Same matching as ReadApplyAcl. The cast assumes rows reference only Role entries, which
		/// holds because the ids sent to dbo.GetRolesUsers are role ids.
		/// </summary>
		private static void ReadApplyRoleUser(IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
		{
			var parentId = "#" + reader["DirectoryEntryId"];
			foreach (var directoryEntry in directoryEntries)
			{
				if (directoryEntry.Id == parentId)
				{
					((Role) directoryEntry).Users.Add((string) reader["UserName"]);
					break;
				}
			}
		}


		/// <summary>
		/// The cast assumes every matched entry is a Workflow, since only workflow ids are sent to
		/// dbo.GetWorkflowsPreferredProcessors.
		/// </summary>
		private static void ReadApplyWorkflowPreferredProcessor(IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
		{
			var parentId = "#" + reader["DirectoryEntryId"];
			foreach (var directoryEntry in directoryEntries)
			{
				if (directoryEntry.Id == parentId)
				{
					((Workflow) directoryEntry).PreferredProcessors.Add((string) reader["ProcessorName"]);
					break;
				}
			}
		}


		/// <summary>
		/// Fills type-specific fields for mixed-type child lists, where the main query returned
		/// only common columns. The passed reader object is rebound to this row before the visitor
		/// runs.
		/// </summary>
		private static void ReadApplyData(SpecificFieldsReader specificFieldsReader, IEnumerable<DirectoryEntry> directoryEntries, SqlDataReader reader)
		{
			var parentId = "#" + reader["DirectoryEntryId"];
			foreach (var directoryEntry in directoryEntries)
			{
				if (directoryEntry.Id == parentId)
				{
					specificFieldsReader.Reader = reader;
					directoryEntry.AcceptVisitor(specificFieldsReader);
					break;
				}
			}
		}


		private static void AddCommonParameters(SqlCommandBuilder command, DirectoryEntry directoryEntry)
		{
			command
				.AddParameter("@PathOrId", directoryEntry.Id)
				.AddParameter("@Name", directoryEntry.Name);
		}


		/// <summary>
		/// Turns an entry id into its path as seen by the caller's roles. Malformed ids and missing
		/// entries both become DirectoryFault faults rather than null.
		/// </summary>
		public string GetPathById(string id)
		{
			long longId;
			try
			{
				// Any id parsing failure is reported as InvalidIdFormat, so callers do not receive a raw
				// exception.
				longId = Util.IdToLong(id);
			}
			catch (Exception)
			{
				throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.InvalidIdFormat },
					"Invalid id format");
			}

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var command = new SqlCommandBuilder(connection))
				{
					var path = command
						.SetText("dbo.GetPathById")
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@Id", longId)
						.ExecuteStringFunction();

					// A null function result means no entry for this id was found for the caller's
					// roles; it is reported as EntryNotFound.
					if (path == null)
					{
						throw new FaultException<DirectoryFault>(
							new DirectoryFault {Code = DirectoryFaultCode.EntryNotFound},
							"Entry with the specified id doesn't exist.");
					}

					return path;
				}
			}
		}


		/// <summary>
		/// Loads acl of a directory entry.
		/// </summary>
		/// <param name="connection">The opened sql connection.</param>
		/// <param name="directoryEntry">The instance where the acl will be filled.</param>
		private static void LoadAcl(SqlConnection connection, DirectoryEntry directoryEntry)
		{
			// Appends to AccessControlList and does not clear it first. Callers run this once per
			// entry, and when other tasks share the connection they hold the connection lock
			// around it.
			var id = Util.IdToLong(directoryEntry.Id);
			using (var getAclCommand = new SqlCommandBuilder(connection))
			{
				getAclCommand
					.SetText("dbo.GetAccessControlList")
					.AddParameter("@Id", id);

				var acl = getAclCommand.ExecuteReader(ReadAcl);
				foreach (var ace in acl)
				{
					directoryEntry.AccessControlList.Add(ace);
				}
			}
		}


		/// <summary>
		/// Loads one entry by path or "#"-id, then its ACL and, for Role and Workflow entries,
		/// their users or preferred processors. It returns null when the procedure reports result
		/// code 1 or 2, or when no row comes back.
		/// </summary>
		public DirectoryEntry Get(string what)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var getCommand = new SqlCommandBuilder(connection))
				{
					getCommand
						.SetText("dbo.GetDirectoryEntry")
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@PathOrId", what);

					DirectoryEntry directoryEntry;

					try
					{
						// A fresh visitor per call, so concurrent Get calls never share a Reader
						// field.
						directoryEntry = getCommand.ExecuteSingleRow(rdr => ReadDirectoryEntry(new SpecificFieldsReader(), rdr));
					}
					catch (SqlCommandErrorResultException ex)
					{
						if (ex.Result == 1 || ex.Result == 2)
						{
							return null;
						}
						throw;
					}

					if (directoryEntry == null) return null;

					// The users or processors load on a task while the ACL loads here, on the same
					// connection, which runs one command at a time; each takes a lock on it.
					Task fillDataTask = null;
					// Transaction.Current is thread-bound, so it is captured here and set inside
					// the task. This lets the task's command enlist in the same ambient
					// transaction as the caller. The finally block restores the task thread's
					// previous value, because pool threads are reused.
					var transaction = Transaction.Current;
					if (directoryEntry is Role)
					{
						var role = (Role)directoryEntry;
						fillDataTask = Task.Factory.StartNew(() =>
						{
							var prev = Transaction.Current;
							Transaction.Current = transaction;
							try
							{
								// The lock ensures the task's command and the ACL command below
								// never run on the connection at the same time.
								lock (connection)
								using (var readUsersCommand = new SqlCommandBuilder(connection))
								{
									readUsersCommand
										.SetText("dbo.GetRoleUsers")
										.AddParameter("@Id", Util.IdToLong(directoryEntry.Id));

									var users = readUsersCommand.ExecuteReader(rdr => rdr.GetString(0));
									foreach (var user in users)
									{
										role.Users.Add(user);
									}
								}
							}
							catch (Exception ex)
							{
								Log.Error("Failed to load users of a role.", ex);
								throw;
							}
							finally
							{
								Transaction.Current = prev;
							}
						});
					}
					else if (directoryEntry is Workflow)
					{
						var wf = (Workflow)directoryEntry;
						fillDataTask = Task.Factory.StartNew(() =>
						{
							var prev = Transaction.Current;
							Transaction.Current = transaction;
							try
							{
								lock (connection)
								using (var readProcessorsCommand = new SqlCommandBuilder(connection))
								{
									readProcessorsCommand
										.SetText("dbo.GetWorkflowPreferredProcessors")
										.AddParameter("@Id", Util.IdToLong(directoryEntry.Id));

									var processors = readProcessorsCommand.ExecuteReader(rdr => rdr.GetString(0));
									foreach (var processor in processors)
									{
										wf.PreferredProcessors.Add(processor);
									}
								}
							}
							catch (Exception ex)
							{
								Log.Error("Failed to load preferred processors of a workflow.", ex);
								throw;
							}
							finally
							{
								Transaction.Current = prev;
							}
						});
					}

					// An ACL failure is only recorded at this point. The method first waits for
					// the fill task so the connection is not disposed by the using block while the
					// task still uses it, and only then throws.
					Exception aclLoadingException = null;
					try
					{
						lock (connection)
							LoadAcl(connection, directoryEntry);
					}
					catch (Exception ex)
					{
						aclLoadingException = ex;
						Log.Error("ACL loading failed", ex);
					}

					// If the fill task failed, Wait rethrows its exception wrapped in an
					// AggregateException. In that case this happens before the ACL fault below,
					// even when both queries failed.
					if (fillDataTask != null) fillDataTask.Wait();

					if (aclLoadingException != null)
					{
						// The client sees a generic ServerError; details go only to the log.
						throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.ServerError }); 
					}

					return directoryEntry;
				}
			}
		}


		/// <summary>
		/// Like Get, but returns only common fields, the type code and the ACL. Only result code 1
		/// maps to null here; code 2 is rethrown.
		/// </summary>
		public DirectoryEntryInfo GetInfo(string what)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var getCommand = new SqlCommandBuilder(connection))
				{
					getCommand
						.SetText("dbo.GetInfo")
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@PathOrId", what);

					DirectoryEntryInfo directoryEntryInfo;

					try
					{
						directoryEntryInfo = getCommand.ExecuteSingleRow(ReadDirectoryEntryInfo);
					}
					catch (SqlCommandErrorResultException ex)
					{
						if (ex.Result == 1)
						{
							return null;
						}
						throw;
					}

					if (directoryEntryInfo == null) return null;

					// No tasks share this connection, so the ACL loads without a lock.
					LoadAcl(connection, directoryEntryInfo);

					return directoryEntryInfo;
				}
			}
		}


		/// <summary>
		/// Returns a page of children, optionally filtered by type. When the filter is a single
		/// type, one procedure returns full rows. For a mixed filter it returns common columns
		/// only, and per-type follow-up queries fill in the rest.
		/// </summary>
		public IList<DirectoryEntry> GetChildren(string parent, DirectoryEntryTypes entryTypes,
			SortProperty property, SortOrder order, long offset, long limit)
		{
			var children = new List<DirectoryEntry>();
			var tasks = new List<Task>();
			IDictionary<DirectoryEntryTypes, List<long>> typeIdMap;

			// The filter counts as single-type when Util.IsSingleBit holds for its integer value.
			// That choice decides the procedure name, the @Type parameter and whether specific
			// fields are read inline.
			var singleEntryTypeFilter = Util.IsSingleBit((int)entryTypes);

			// Paging trace: offset 0 and limit 10 gives useLimit and useOffset both true. Offset
			// 20 and limit 10 gives useLimit false but useOffset true. Offset 0 and limit 0 uses
			// neither, so the whole child list is returned.
			var useLimit = limit > offset;
			var useOffset = offset > 0 || useLimit;

			// The procedure name is assembled from the filter, paging, sort property and sort
			// order. For example, a single type Workflow with offset 0 and limit 10 gives
			// "dbo.GetWorkflowChildrenOffsetLimit" followed by the sort property and order names.
			// A mixed filter without paging gives "dbo.GetChildrenInfo" plus the sort names.
			var spName = "dbo.Get" + (singleEntryTypeFilter ? entryTypes.ToString() : string.Empty) + "Children"
				+ (!singleEntryTypeFilter ? "Info" : string.Empty)
				+ (useOffset ? "Offset" : string.Empty) 
				+ (useLimit ? "Limit" : string.Empty)
				+ property
				+ order;

			// Captured on the calling thread so every follow-up task can rejoin the same ambient
			// transaction.
			var transaction = Transaction.Current;
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var readCommand = new SqlCommandBuilder(connection))
				{
					readCommand
						.SetText(spName)
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@Parent", parent);

					if (!singleEntryTypeFilter) readCommand.AddParameter("@Type", (int)entryTypes);
					if (useOffset) readCommand.AddParameter("@Offset", offset);
					if (useLimit) readCommand.AddParameter("@Limit", limit);

					// Specific columns are present only in the single-type procedures, so the
					// inline reader is used only then.
					var specificFieldsReader = singleEntryTypeFilter ? new SpecificFieldsReader() : null;
					// Groups the raw numeric ids by type while rows are read, so each type can be
					// queried for its own data with one batched @Ids parameter.
					typeIdMap = new Dictionary<DirectoryEntryTypes, List<long>>();
					try
					{
						children.AddRange(readCommand.ExecuteReader(rdr =>
						{
							var type = (DirectoryEntryTypes) (int) rdr["Type"];
							List<long> typeIds;
							if (!typeIdMap.TryGetValue(type, out typeIds))
							{
								typeIds = new List<long>();
								typeIdMap.Add(type, typeIds);
							}
							typeIds.Add((long) rdr["Id"]);
							return ReadDirectoryEntry(specificFieldsReader, rdr);
						}));
					}
					catch (SqlCommandErrorResultException ex)
					{
						// Result codes of 1 or below are swallowed. The list then keeps whatever
						// rows were read, usually none, and the next line returns it empty.
						if (ex.Result > 1)
						{
							throw;
						}
					}
					if (children.Count == 0) return children;

					if (!singleEntryTypeFilter)
					{
						// The follow-up data queries run in parallel with each other and with the
						// ACL query below, all on this one connection, which runs one command at a
						// time, so each command takes a lock on it. They share the ambient
						// transaction because it is captured before the tasks start.
						foreach (var kvp in typeIdMap)
						{
							// Copied into locals declared inside the loop, so each task closure
							// captures its own type name and id list instead of a variable that
							// changes on the next iteration.
							var entryTypeName = kvp.Key.ToString();
							var ids = kvp.Value;
							// Folders have no specific data. Roles need their users and get a
							// separate branch. A Workflow takes the first branch for its data and
							// the separate "if" below for its preferred processors.
							if (kvp.Key != DirectoryEntryTypes.Folder && kvp.Key != DirectoryEntryTypes.Role)
							{
								tasks.Add(Task.Factory.StartNew(() =>
								{
									var prev = Transaction.Current;
									Transaction.Current = transaction;
									try
									{
										lock (connection)
										using (var readSpecificCommand = new SqlCommandBuilder(connection))
										{
											readSpecificCommand
												.SetText("dbo.Get" + entryTypeName + "Data")
												.AddParameter("@Ids", ids);

											// ReadApplyData matches each row to its entry by
											// "#"+DirectoryEntryId. An entry with no data row
											// keeps its type-specific fields unset. Each row gets its
											// own reader, since the tasks run in parallel.
											readSpecificCommand.ExecuteReaderWithAction(rdr => ReadApplyData(new SpecificFieldsReader(), children, rdr));
										}
									}
									catch (Exception ex)
									{
										// The task rethrows after logging, so the failure surfaces
										// from Task.WaitAll below.
										Log.Error("Failed to load directory entry data.", ex);
										throw;
									}
									finally
									{
										Transaction.Current = prev;
									}
								}));
							}
							else if (kvp.Key == DirectoryEntryTypes.Role)
							{
								tasks.Add(Task.Factory.StartNew(() =>
								{
									var prev = Transaction.Current;
									Transaction.Current = transaction;
									try
									{
										lock (connection)
										using (var readUsersCommand = new SqlCommandBuilder(connection))
										{
											readUsersCommand
												.SetText("dbo.GetRolesUsers")
												.AddParameter("@Ids", ids);

											// All ReadApply callbacks run inside the connection
											// lock, so only one task at a time changes the shared
											// entries. This holds even though several tasks may
											// touch the same Workflow entries.
											readUsersCommand.ExecuteReaderWithAction(rdr => ReadApplyRoleUser(children, rdr));
										}
									}
									catch (Exception ex)
									{
										Log.Error("Failed to load users of roles.", ex);
										throw;
									}
									finally
									{
										Transaction.Current = prev;
									}
								}));
							}
							if (kvp.Key == DirectoryEntryTypes.Workflow)
							{
								tasks.Add(Task.Factory.StartNew(() =>
								{
									var prev = Transaction.Current;
									Transaction.Current = transaction;
									try
									{
										lock (connection)
										using (var readProcessorsCommand = new SqlCommandBuilder(connection))
										{
											readProcessorsCommand
												.SetText("dbo.GetWorkflowsPreferredProcessors")
												.AddParameter("@Ids", ids);

											readProcessorsCommand.ExecuteReaderWithAction(rdr => ReadApplyWorkflowPreferredProcessor(children, rdr));
										}
									}
									catch (Exception ex)
									{
										Log.Error("Failed to load preferred processors of workflows.", ex);
										throw;
									}
									finally
									{
										Transaction.Current = prev;
									}
								}));
							}
						}
					}
					else
					{
						// On the single-type path the specific fields are already filled inline.
						// Only roles and workflows still need their user or preferred-processor
						// lists, and they use ids taken from the loaded children.
						if (entryTypes == DirectoryEntryTypes.Role)
						{
							tasks.Add(Task.Factory.StartNew(() =>
							{
								var prev = Transaction.Current;
								Transaction.Current = transaction;
								try
								{
									lock (connection)
									using (var readUsersCommand = new SqlCommandBuilder(connection))
									{
										readUsersCommand
											.SetText("dbo.GetRolesUsers")
											.AddParameter("@Ids", children.Select(c => Util.IdToLong(c.Id)));

										readUsersCommand.ExecuteReaderWithAction(rdr => ReadApplyRoleUser(children, rdr));
									}
								}
								catch (Exception ex)
								{
									Log.Error("Failed to load users of roles.", ex);
									throw;
								}
								finally
								{
									Transaction.Current = prev;
								}
							}));
						}
						else if (entryTypes == DirectoryEntryTypes.Workflow)
						{
							tasks.Add(Task.Factory.StartNew(() =>
							{
								var prev = Transaction.Current;
								Transaction.Current = transaction;
								try
								{
									lock (connection)
									using (var readProcessorsCommand = new SqlCommandBuilder(connection))
									{
										readProcessorsCommand
											.SetText("dbo.GetWorkflowsPreferredProcessors")
											.AddParameter("@Ids", children.Select(c => Util.IdToLong(c.Id)));

										readProcessorsCommand.ExecuteReaderWithAction(rdr => ReadApplyWorkflowPreferredProcessor(children, rdr));
									}
								}
								catch (Exception ex)
								{
									Log.Error("Failed to load preferred processors of workflows.", ex);
									throw;
								}
								finally
								{
									Transaction.Current = prev;
								}
							}));
						}
					}
				}

				// The ACL query for all children runs on this thread while the tasks run. Like
				// Get, it records any failure and waits for the tasks before throwing, so the
				// connection outlives every command that uses it.
				Exception aclLoadingException = null;
				try
				{
					lock (connection)
					using (var getAclCommand = new SqlCommandBuilder(connection))
					{
						getAclCommand
							.SetText("dbo.GetAccessControlLists")
							.AddParameter("@Ids", children.Select(ent => Util.IdToLong(ent.Id)))
							.ExecuteReaderWithAction(rdr => ReadApplyAcl(children, rdr));
					}
				}
				catch (Exception ex)
				{
					aclLoadingException = ex;
					Log.Error("ACL loading failed", ex);
				}

				// A failed task makes WaitAll throw an AggregateException before any ACL fault is
				// raised.
				Task.WaitAll(tasks.ToArray());

				if (aclLoadingException != null)
				{
					throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.ServerError });
				}

				return children;
			}
		}


		public IList<DirectoryEntryInfo> GetChildrenInfo(string parent, DirectoryEntryTypes entryTypes,
			SortProperty property, SortOrder order, long offset, long limit)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				var children = new List<DirectoryEntryInfo>();

				var useLimit = limit > offset;
				var useOffset = offset > 0 || useLimit;

				var spName = "dbo.GetChildrenInfo"
					+ (useOffset ? "Offset" : string.Empty) 
					+ (useLimit ? "Limit" : string.Empty)
					+ property
					+ order;

				using (var readCommand = new SqlCommandBuilder(connection))
				{
					readCommand
						.SetText(spName)
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@Parent", parent)
						.AddParameter("@Type", (int)entryTypes);
					if (useOffset) readCommand.AddParameter("@Offset", offset);
					if (useLimit) readCommand.AddParameter("@Limit", limit);

					try
					{
						children.AddRange(readCommand.ExecuteReader(ReadDirectoryEntryInfo));
					}
					catch (SqlCommandErrorResultException ex)
					{
						if (ex.Result > 1)
						{
							throw;
						}
					}
					if (children.Count == 0) return children;
				}

				// This runs after the first command is disposed, because both use the same
				// connection.
				using (var getAclCommand = new SqlCommandBuilder(connection))
				{
					getAclCommand
						.SetText("dbo.GetAccessControlLists")
						.AddParameter("@Ids", children.Select(ent => Util.IdToLong(ent.Id)))
						.ExecuteReaderWithAction(rdr => ReadApplyAcl(children, rdr));
				}

				return children;
			}
		}


		/// <summary>
		/// Counts the children visible to the caller's roles that match the type filter, which is
		/// passed as its integer flags.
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
						.AddParameter("@Type", (int)entryTypes)
						.ExecuteLong();
				}
			}
		}


		/// <summary>
		/// Loads the n-th ancestor of child that matches the type filter, with specific fields and
		/// ACL. Result code 1 or no row gives null; other codes are rethrown.
		/// </summary>
		public DirectoryEntry GetAncestor(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var getCommand = new SqlCommandBuilder(connection))
				{
					DirectoryEntry directoryEntry;

					try
					{
						directoryEntry = getCommand.SetText("dbo.GetAncestor")
							.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
							.AddParameter("@PathOrId", child)
							.AddParameter("@N", n)
							.AddParameter("@TypeFilter", (int)ancestorEntryTypes)
							.ExecuteSingleRow(rdr => ReadDirectoryEntry(new SpecificFieldsReader(), rdr));
					}
					catch (SqlCommandErrorResultException ex)
					{
						if (ex.Result == 1)
						{
							return null;
						}
						throw;
					}

					if (directoryEntry == null) return null;

					LoadAcl(connection, directoryEntry);

					return directoryEntry;
				}
			}
		}


		/// <summary>
		/// Info-only counterpart of GetAncestor; it has the same parameters and null rules.
		/// </summary>
		public DirectoryEntryInfo GetAncestorInfo(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var getCommand = new SqlCommandBuilder(connection))
				{
					DirectoryEntryInfo directoryEntryInfo;

					try
					{
						directoryEntryInfo = getCommand
							.SetText("dbo.GetAncestorInfo")
							.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
							.AddParameter("@PathOrId", child)
							.AddParameter("@N", n)
							.AddParameter("@TypeFilter", (int)ancestorEntryTypes)
							.ExecuteSingleRow(ReadDirectoryEntryInfo);
					}
					catch (SqlCommandErrorResultException ex)
					{
						if (ex.Result == 1)
						{
							return null;
						}
						throw;
					}

					if (directoryEntryInfo == null) return null;

					LoadAcl(connection, directoryEntryInfo);

					return directoryEntryInfo;
				}
			}
		}


		/// <summary>
		/// Creates or updates an entry under parent and returns its id as "#"+number. The procedure
		/// is picked by the runtime class name, e.g. a Workflow goes to dbo.SaveWorkflow. Common
		/// parameters and the visitor's specific parameters are added before the call.
		/// </summary>
		public string Save(string parent, DirectoryEntry entry)
		{
			long id;

			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var saveCommand = new SqlCommandBuilder(connection))
				{
					saveCommand.SetText("dbo.Save" + entry.GetType().Name)
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@Parent", parent);
					AddCommonParameters(saveCommand, entry);
					entry.AcceptVisitor(new SpecificFieldsSaver {Command = saveCommand});

					try
					{
						// The new or existing id comes back in the @NewId output parameter and is
						// needed for the ACL save below.
						id = saveCommand.ExecuteLongOutParamProcedure("@NewId");
					}
					catch (SqlCommandErrorResultException ex)
					{
						// Error result codes map as follows: 1 means the parent is missing, 2
						// means the entry is missing, 3 means access is denied and 4 means the
						// name is already used. Any other code is rethrown unchanged.
						switch (ex.Result)
						{
							case 1:
								throw new FaultException<DirectoryFault>(
									new DirectoryFault {Code = DirectoryFaultCode.EntryNotFound},
									string.Format("Parent entry {0} doesn't exist.", parent));
							case 2:
								throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.EntryNotFound },
									string.Format("Entry {0} doesn't exist.", entry.Id));
							case 3:
								throw new FaultException<DirectoryFault>(
									new DirectoryFault {Code = DirectoryFaultCode.AccessDenied},
									"You have no permission to perform the operation."
									);
							case 4:
								throw new FaultException<DirectoryFault>(new DirectoryFault 
								{Code = DirectoryFaultCode.NameCollision},
									string.Format("Parent entry {0} already contains an entry with the name {1}.", parent, entry.Name)
									);
							default:
								throw;
						}
					}
				}

				// The ACL is written by a second command only after the entry row exists, because
				// it is keyed by the returned id.
				using (var saveAclCommand = new SqlCommandBuilder(connection))
				{
					saveAclCommand
						.SetText("dbo.SaveAccessControlList")
						.AddParameter("@DirectoryEntryId", id)
						.AddAclListParameter("@AccessControlList", entry.AccessControlList)
						.Execute();
				}

				// Saving a role can change role membership, so the authorization provider reloads
				// its role data.
				if (entry is Role)
				{
					_authorizationProvider.RefreshRoles();
				}

				return "#" + id;
			}
		}


		/// <summary>
		/// Moves what under where. Result code 1 means not found, 2 means access denied and 3 means
		/// a name collision.
		/// </summary>
		public void Move(string what, string where)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var command = new SqlCommandBuilder(connection))
				{
					try
					{
						command
							.SetText("dbo.MoveDirectoryEntry")
							.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
							.AddParameter("@What", what)
							.AddParameter("@Where", where)
							.Execute();
					}
					catch (SqlCommandErrorResultException ex)
					{
						switch (ex.Result)
						{
							case 1:
								throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.EntryNotFound },
									"Entry with the specified id or path doesn't exist.");
							case 2:
								throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.AccessDenied },
									"You have no permission to perform the operation.");
							case 3:
								throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.NameCollision }, 
									"Parent entry already contains an entry with the same name.");
							default:
								throw;
						}
					}
				}
			}

			// Roles are refreshed only when a path string starts with "/Roles". An argument given
			// as a "#"-id, such as "#42", never matches this test.
			if (what.StartsWith("/Roles") || where.StartsWith("/Roles"))
			{
				_authorizationProvider.RefreshRoles();
			}
		}


		/// <summary>
		/// Deletes an entry by path or "#"-id.
		/// </summary>
		public void Remove(string what)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var command = new SqlCommandBuilder(connection))
				{
					try
					{
						command
							.SetText("dbo.RemoveDirectoryEntry")
							.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
							.AddParameter("@PathOrId", what)
							.Execute();
					}
					catch (SqlCommandErrorResultException ex)
					{
						// Code 2 becomes AccessDenied and codes above 2 are rethrown. Code 1 or
						// lower is ignored, so the call returns normally in that case.
						if (ex.Result == 2)
						{
							throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.AccessDenied },
								"You have no permission to perform the operation.");
						}
						if (ex.Result > 1)
						{
							throw;
						}
					}
				}
			}

			if (what.StartsWith("/Roles"))
			{
				_authorizationProvider.RefreshRoles();
			}
		}


		/// <summary>
		/// Passes the path or id and the timestamp to dbo.DirectoryEntryExists; any non-zero
		/// integer result counts as true.
		/// </summary>
		public bool Exists(string what, DateTime timestamp)
		{
			using (var connection = new SqlConnection(_connectionString))
			{
				connection.Open();

				using (var command = new SqlCommandBuilder(connection))
				{
					var res = command.SetText("dbo.DirectoryEntryExists")
						.AddParameter("@UserRoles", _authorizationProvider.GetUserRoles(GetCurrentUser()))
						.AddParameter("@PathOrId", what)
						.AddParameter("@Timestamp", timestamp)
						.ExecuteInt();

					return res != 0;
				}
			}
		}


		/// <summary>
		/// Runs a script through the runner built in the constructor, which talks to the directory
		/// through _selfProxy. The caller's identity name is passed; it is anonymous when there is
		/// no security context.
		/// </summary>
		public ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args)
		{
			return _scriptRunner.ExecuteScript(GetCurrentUser().Name, script, args);
		}
	}
}
