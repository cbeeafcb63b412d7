using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Flower.Directory.Host;
using Flower.Directory.Scripting;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.MemoryDirectory
{
	/// <summary>
	/// In-memory implementation of the directory.
	/// </summary>
	public class Directory : IDirectory, IProcessesDispatcherHolder
	{
		#region members

		private static readonly Log Log = LogManager.CreateLog("MemoryDirectory");

		/// <summary>
		/// Recursion is allowed because public methods call one another while holding the lock:
		/// Save calls Move and GetPathById, and Get calls GetPathById. A non-recursive lock would
		/// throw on those nested entries.
		/// </summary>
		private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		private readonly bool _emulateSerialization;
		private readonly IDirectory _selfProxy;
		private readonly IProcessesDispatcher _processesDispatcher;
		private readonly ScriptRunner _scriptRunner;

		private readonly DirectoryEntryContainer _root = new DirectoryEntryContainer();
		private readonly Dictionary<String, String> _idMap = new Dictionary<string, string>();
		/// <summary>
		/// Incremented for every new entry, including auto-created folders, and never reused. Ids
		/// therefore stay unique even after entries are removed.
		/// </summary>
		private long _idCounter;

		/// <summary>
		/// Gets the processes dispatcher.
		/// </summary>
		/// <value>
		/// The processes dispatcher.
		/// </value>
		public IProcessesDispatcher ProcessesDispatcher
		{
			get { return _processesDispatcher; }
		}

		#endregion

		#region constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Directory"/> class.
		/// </summary>
		/// <param name="scriptEnginePool">The script engine pool.</param>
		/// <param name="directoryProxyProvider">The directory proxy provider.</param>
		/// <param name="processesDispatcher">The processes dispatcher.</param>
		/// <param name="emulateSerialization">if set to <c>true</c> [emulate serialization].</param>
		public Directory(IScriptEnginePool scriptEnginePool, IDirectoryProxyProvider directoryProxyProvider = null, IProcessesDispatcher processesDispatcher = null, bool emulateSerialization = true)
		{
			_processesDispatcher = processesDispatcher;
			_emulateSerialization = emulateSerialization;
			if (_processesDispatcher != null)
				_processesDispatcher.Directory = this;

			Log.Trace("Creating directory");

			var timestamp = DateTime.Now;
			_root.Entry = new Folder
			{
				Id = DirectoryUtil.MakeId(_idCounter++),
				Name = string.Empty,
				CreatedOn = timestamp,
				UpdatedOn = timestamp
			};
			// The root is the only entry entered into the id map by hand. Every other id is added
			// where its container is created, so the map covers every entry.
			_idMap.Add(_root.Entry.Id, "/");
			// The proxy is created only after the root exists and is in the id map, because the
			// seed saves below resolve "/" through it.
			_selfProxy = directoryProxyProvider != null ? directoryProxyProvider.MakeProxy(this) : this;

			// Each call goes through the proxy, so when a proxy provider is given, the seed
			// entries take the same path as client calls. The parent folder must be saved before
			// its children (Sets before Sets/Local).
			_selfProxy.Save("/", new Folder { Name = "Assemblies" });
			_selfProxy.Save("/", new Folder { Name = "Services" });
			_selfProxy.Save("/", new Folder { Name = "Workflows" });
			_selfProxy.Save("/", new Folder { Name = "Processes" });
			_selfProxy.Save("/", new Folder { Name = "Processors" });
			_selfProxy.Save("/", new Folder { Name = "Sets" });
			_selfProxy.Save("/Sets", new Folder { Name = "Local" });
			_selfProxy.Save("/Sets", new Folder { Name = "Shared" });
			_selfProxy.Save("/", new Folder { Name = "Roles" });
			_selfProxy.Save("/Roles", new Role { Name = "Application" });
			_selfProxy.Save("/Roles", new Role { Name = "Processor" });
			_selfProxy.Save("/Roles", new Role { Name = "Administrator" });

			// The script runner is made last and is handed the proxy, so scripts use the same
			// route into the directory as the seeding above.
			_scriptRunner = new ScriptRunner(scriptEnginePool, _selfProxy);
		}

		#endregion

		#region private methods

		private DirectoryEntryContainer AppendNonExistingParts(String[] path)
		{
			if (path.Length == 0)
				return _root;

			// Any missing folders along the path are created as plain Folders. Saving to or moving
			// into a deep path therefore builds the whole chain first.
			var deepestExisting = _root.GetDeepestExistingRecursively(path, 0, out var firstNonExisting);

			for (var i = firstNonExisting; i < path.Length; i++)
			{
				var timestamp = DateTime.Now;
				var id = DirectoryUtil.MakeId(_idCounter++);
				var newEntry = new DirectoryEntryContainer
				{
					Parent = deepestExisting,
					Entry = new Folder
					{
						Id = id,
						Name = path[i],
						CreatedOn = timestamp,
						UpdatedOn = timestamp
					}
				};
				deepestExisting.Children.Add(newEntry);
				deepestExisting = newEntry;

				// Record the path only after the node is attached to its parent, because GetPath
				// walks the parent chain.
				_idMap[id] = newEntry.GetPath();
			}

			return deepestExisting;
		}

		private DirectoryEntryInfo EntryToInfo(DirectoryEntry entry)
		{
			if (entry == null)
				return null;

			DirectoryEntryTypes type;
			switch (entry)
			{
				// Cases are matched in order, so a subtype must come before its base type or it
				// would take the base type's tag.
				case Assembly _:
					type = DirectoryEntryTypes.Assembly;
					break;
				case Folder _:
					type = DirectoryEntryTypes.Folder;
					break;
				case Link _:
					type = DirectoryEntryTypes.Link;
					break;
				case Message _:
					type = DirectoryEntryTypes.Message;
					break;
				case Services.Data.Process _:
					type = DirectoryEntryTypes.Process;
					break;
				case Processor _:
					type = DirectoryEntryTypes.Processor;
					break;
				case Role _:
					type = DirectoryEntryTypes.Role;
					break;
				case ServiceContainer _:
					type = DirectoryEntryTypes.ServiceContainer;
					break;
				case Set _:
					type = DirectoryEntryTypes.Set;
					break;
				case State _:
					type = DirectoryEntryTypes.State;
					break;
				case Workflow _:
					type = DirectoryEntryTypes.Workflow;
					break;
				default:
					// Every concrete entry type stored must appear above. Any other type makes the
					// info conversion throw.
					throw new InvalidOperationException($"Unknown entry type {entry.GetType().FullName}.");
			}

			return new DirectoryEntryInfo
			{
				Id = entry.Id,
				Name = entry.Name,
				AccessControlList = entry.AccessControlList,
				CreatedOn = entry.CreatedOn,
				UpdatedOn = entry.UpdatedOn,
				Type = type
			};
		}

		private static IEnumerable<DirectoryEntryContainer> SortAndLimit(IEnumerable<DirectoryEntryContainer> entries, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, Int64 offset, Int64 limit)
		{
			var sorted = entries;
			switch (property)
			{
				case SortProperty.Default:
					// Default order is insertion order, since children are appended as they are
					// saved. Descending reverses that order.
					sorted = order == SortOrder.Asc ?
						sorted :
						sorted.Reverse();
					break;
				case SortProperty.Name:
					sorted = order == SortOrder.Asc ?
						sorted.OrderBy(ent => ent.Entry.Name) :
						sorted.OrderByDescending(ent => ent.Entry.Name);
					break;
				case SortProperty.UpdatedOn:
					sorted = order == SortOrder.Asc ?
						sorted.OrderBy(ent => ent.Entry.UpdatedOn) :
						sorted.OrderByDescending(ent => ent.Entry.UpdatedOn);
					break;
				case SortProperty.CreatedOn:
					sorted = order == SortOrder.Asc ?
						sorted.OrderBy(ent => ent.Entry.CreatedOn) :
						sorted.OrderByDescending(ent => ent.Entry.CreatedOn);
					break;
			}

			// Counts matching entries from the first one, so the first `offset` matches are
			// skipped and `limit` is reached after `offset + (limit - offset)` matches. With
			// offset 2 and limit 5, matches 3 to 5 are returned, three in all.
			var current = 0L;
			foreach (var ent in sorted)
			{
				// Filtering happens after sorting and only on matching types, so entries of other
				// types neither take up offset slots nor count toward the limit.
				if (entryTypes.HasFlag(ent.EntryType))
				{
					if (current >= offset)
						yield return ent;

					current++;
					// The check runs only after an increment, so a limit of 0 or below never
					// equals `current` and puts no cap on the result.
					if (current == limit)
						break;
				}
			}
		}

		#endregion

		#region IDirectory

		/// <summary>
		/// Gets the path by id.
		/// </summary>
		/// <param name="id">The id.</param>
		/// <returns>Path.</returns>
		/// <exception cref="System.ServiceModel.FaultException{DirectoryFault}"></exception>
		public String GetPathById(String id)
		{
			_lock.EnterReadLock();
			try
			{
				if (!_idMap.TryGetValue(id, out var path))
					throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.EntryNotFound }, "Entry with the specified id doesn't exist.");
				return path;
			}
			finally
			{
				_lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Gets information about directory entry.
		/// </summary>
		/// <param name="what">Entry path or Id.</param>
		/// <returns>Entry.</returns>
		public DirectoryEntry Get(String what)
		{
			_lock.EnterReadLock();
			try
			{
				var path = DirectoryUtil.IsId(what) ? GetPathById(what) : what;
				var entry = _root.GetRecursively(DirectoryUtil.SplitPath(path), 0);

				// Gives null when nothing is at the path. A copy is returned when emulating
				// serialization, so callers cannot change the stored entry.
				return entry != null ?
					(_emulateSerialization ? BlobUtil.Clone(entry.Entry) : entry.Entry) :
					null;
			}
			finally
			{
				_lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Gets information about directory entry.
		/// </summary>
		/// <param name="what">Entry path or Id.</param>
		/// <returns>Entry info.</returns>
		public DirectoryEntryInfo GetInfo(String what)
		{
			return EntryToInfo(Get(what));
		}

		/// <summary>
		/// Gets the children of directory entry (empty results for a leaf).
		/// </summary>
		/// <param name="parent">Parent entry path or Id.</param>
		/// <param name="entryTypes">Types of entries to return.</param>
		/// <param name="property">The property used to sort the result.</param>
		/// <param name="order">The sort order.</param>
		/// <param name="offset">The index of a first entry in a result set.</param>
		/// <param name="limit">The maximum number of entries to return.</param>
		/// <returns></returns>
		public IList<DirectoryEntry> GetChildren(String parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, Int64 offset, Int64 limit)
		{
			_lock.EnterReadLock();

			String path;
			List<DirectoryEntry> result;
			// The result is assigned inside try and returned only after the read lock is released.
			try
			{
				path = DirectoryUtil.IsId(parent) ? GetPathById(parent) : parent;
				result = new List<DirectoryEntry>();

				var parentEntry = _root.GetRecursively(DirectoryUtil.SplitPath(path), 0);
				// A parent that does not exist gives an empty list rather than null.
				if (parentEntry != null)
				{
					foreach (var child in SortAndLimit(parentEntry.Children, entryTypes, property, order, offset, limit))
						result.Add(_emulateSerialization ? BlobUtil.Clone(child.Entry) : child.Entry);
				}
			}
			finally
			{
				_lock.ExitReadLock();
			}
			return result;
		}

		/// <summary>
		/// Gets the children of directory entry (empty results for a leaf).
		/// </summary>
		/// <param name="parent">Parent entry path or Id.</param>
		/// <param name="entryTypes">Types of entries to return.</param>
		/// <param name="property">The property used to sort the result.</param>
		/// <param name="order">The sort order.</param>
		/// <param name="offset">The index of a first entry in a result set.</param>
		/// <param name="limit">The maximum number of entries to return.</param>
		/// <returns></returns>
		public IList<DirectoryEntryInfo> GetChildrenInfo(String parent, DirectoryEntryTypes entryTypes, SortProperty property, SortOrder order, Int64 offset, Int64 limit)
		{
			return GetChildren(parent, entryTypes, property, order, offset, limit).Select(EntryToInfo).ToList();
		}

		/// <summary>
		/// Counts the children of a parent entry.
		/// </summary>
		/// <param name="parent">Parent entry path or Id.</param>
		/// <param name="entryTypes">Types of entries to return.</param>
		/// <returns>Entry count.</returns>
		/// <exception cref="System.ServiceModel.FaultException{DirectoryFault}"></exception>
		public Int64 CountChildren(String parent, DirectoryEntryTypes entryTypes)
		{
			_lock.EnterReadLock();
			try
			{
				var path = DirectoryUtil.IsId(parent) ? GetPathById(parent) : parent;
				var parentEntry = _root.GetRecursively(DirectoryUtil.SplitPath(path), 0);
				// A parent that does not exist gives a count of 0, not a fault.
				return parentEntry?.Children.Count(ent => entryTypes.HasFlag(ent.EntryType)) ?? 0;
			}
			finally
			{
				_lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Gets an ancestor entry at level <paramref name="n"/> of the specified directory entry.
		/// </summary>
		/// <param name="child">Child entry path or Id.</param>
		/// <param name="n">N - the ancestoris' level (ascending).</param>
		/// <param name="ancestorEntryTypes">Types of entries to return.</param>
		/// <returns>Directory entry.</returns>
		public DirectoryEntry GetAncestor(String child, Int32 n, DirectoryEntryTypes ancestorEntryTypes)
		{
			_lock.EnterReadLock();
			try
			{
				var childPath = DirectoryUtil.IsId(child) ? GetPathById(child) : child;
				// This finds the deepest existing node, so a child path that is partly missing
				// still resolves ancestors from the part that does exist.
				var deepestExisting = _root.GetDeepestExistingRecursively(DirectoryUtil.SplitPath(childPath), 0, out _);
				var retVal = deepestExisting.GetAncestor(ancestorEntryTypes, n);
				return retVal != null ?
						(_emulateSerialization ? BlobUtil.Clone(retVal.Entry) : retVal.Entry) :
						null;
			}
			finally
			{
				_lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Gets an ancestor entry at level <paramref name="n"/> of the specified directory entry.
		/// </summary>
		/// <param name="child">Child entry path or Id.</param>
		/// <param name="n">N - the ancestoris' level (ascending).</param>
		/// <param name="ancestorEntryTypes">Types of entries to return.</param>
		/// <returns>Directory entry info.</returns>
		public DirectoryEntryInfo GetAncestorInfo(String child, Int32 n, DirectoryEntryTypes ancestorEntryTypes)
		{
			return EntryToInfo(GetAncestor(child, n, ancestorEntryTypes));
		}

		/// <summary>
		/// Saves the specified entry below the specified parent entry.
		/// In case id is set, an existing entry is updated.
		/// In case id is not set, a new entry is created below the specifed parent.
		/// </summary>
		/// <param name="parent">Parent entry path or Id.</param>
		/// <param name="entry">Entry to save.</param>
		/// <returns>
		/// Entry id.
		/// </returns>
		/// <exception cref="System.ServiceModel.FaultException{DirectoryFault}"></exception>
		/// <exception cref="System.ServiceModel.FaultException{DirectoryFault}"></exception>
		/// <exception cref="System.InvalidOperationException">For new entries the parent must be specified.</exception>
		public String Save(String parent, DirectoryEntry entry)
		{
			_lock.EnterWriteLock();
			try
			{
				DirectoryEntryContainer parentContainer = null;
				if (parent != null)
				{
					var path = DirectoryUtil.IsId(parent) ? GetPathById(parent) : parent;
					parentContainer = AppendNonExistingParts(DirectoryUtil.SplitPath(path));
				}

				// Cloning keeps the caller's object apart from the stored one, so later changes on
				// either side do not leak across. This mimics an entry going over the wire.
				if (_emulateSerialization)
					entry = BlobUtil.Clone(entry);

				if (entry.Id is null)
				{
					if (parentContainer is null)
						throw new InvalidOperationException("For new entries the parent must be specified.");
					// Names must be unique among siblings, because lookups go by path.
					if (parentContainer.Children.Any(chld => chld.Entry.Name == entry.Name))
						throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.NameCollision }, "Parent entry already contains an entry with the same name.");

					entry.Id = DirectoryUtil.MakeId(_idCounter++);
					// A new entry without a name falls back to its id as its name.
					if (entry.Name is null)
						entry.Name = entry.Id;
					entry.CreatedOn = entry.UpdatedOn = DateTime.Now;
					var container = new DirectoryEntryContainer { Parent = parentContainer, Entry = entry };
					parentContainer.Children.Add(container);
					_idMap[entry.Id] = container.GetPath();
				}
				else
				{
					// update existing
					var container = _root.GetRecursively(DirectoryUtil.SplitPath(GetPathById(entry.Id)), 0);
					container.Entry = entry;
					entry.UpdatedOn = DateTime.Now;
					// A changed name changes the paths of the entry and of everything below it.
					foreach (var ent in container.GetSubtree())
						_idMap[ent.Entry.Id] = ent.GetPath();
					// A parent that differs from the current one turns the update into a move, so
					// the entry is relocated after it is replaced.
					if (parentContainer != null && parentContainer.Entry.Id != container.Parent.Entry.Id)
						Move(entry.Id, parentContainer.Entry.Id);
				}

				return entry.Id;
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Moves an entry under a parent entry.
		/// </summary>
		/// <param name="what">Entry path or Id.</param>
		/// <param name="where">Parent entry path or Id.</param>
		/// <exception cref="System.ServiceModel.FaultException{DirectoryFault}"></exception>
		/// <exception cref="System.ServiceModel.FaultException{DirectoryFault}"></exception>
		public void Move(String what, String @where)
		{
			_lock.EnterWriteLock();
			try
			{
				var whatPath = DirectoryUtil.IsId(what) ? GetPathById(what) : what;
				var whatEnt = _root.GetRecursively(DirectoryUtil.SplitPath(whatPath), 0);
				if (whatEnt is null)
					throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.EntryNotFound }, "Entry with the specified id or path doesn't exist.");
				var wherePath = DirectoryUtil.IsId(where) ? GetPathById(where) : where;
				// An entry moved below itself would be cut off from the tree. The check runs on the
				// existing part of the destination, so a refused move creates no folders.
				for (var ancestor = _root.GetDeepestExistingRecursively(DirectoryUtil.SplitPath(wherePath), 0, out _); ancestor != null; ancestor = ancestor.Parent)
					if (ancestor == whatEnt)
						throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.InvalidArgument }, "An entry can't be moved below itself.");
				// The destination is resolved only after the source is found, so a failed lookup
				// of the source creates no folders. The name clash check must run before the
				// detach.
				var whereEnt = AppendNonExistingParts(DirectoryUtil.SplitPath(wherePath));
				if (whereEnt.Children.Any(chld => chld.Entry.Name == whatEnt.Entry.Name))
					throw new FaultException<DirectoryFault>(new DirectoryFault { Code = DirectoryFaultCode.NameCollision }, "Destination already contains an entry with the same name.");

				// The entry joins the destination before the detach, so the pruning of emptied
				// folders inside a Set never takes the destination. Detaching drops ids from the map
				// through the callback. The ids of the moved entry and of everything below it are
				// mapped to their new paths below.
				whereEnt.Children.Add(whatEnt);
				whatEnt.RemoveFromParent(id => _idMap.Remove(id));
				whatEnt.Parent = whereEnt;
				// Only the destination's timestamp changes. The moved entry and its old parent
				// keep their UpdatedOn.
				whereEnt.Entry.UpdatedOn = DateTime.Now;
				foreach (var ent in whatEnt.GetSubtree())
					_idMap[ent.Entry.Id] = ent.GetPath();
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Removes an entry (and implicitly all child entries).
		/// </summary>
		/// <param name="what">Entry path or Id.</param>
		public void Remove(String what)
		{
			_lock.EnterWriteLock();
			try
			{
				var whatPath = DirectoryUtil.IsId(what) ? GetPathById(what) : what;
				var whatEnt = _root.GetRecursively(DirectoryUtil.SplitPath(whatPath), 0);
				// Removing a path that does not exist does nothing. An id that is not known still
				// throws from GetPathById.
				whatEnt?.RemoveFromParent(id => _idMap.Remove(id));
				// The entries below the removed one go with it, and so do their ids.
				if (whatEnt != null)
					foreach (var ent in whatEnt.GetSubtree())
						_idMap.Remove(ent.Entry.Id);
			}
			finally
			{
				_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Checks whether an entry exists and was updated after the specified timestamp.
		/// </summary>
		/// <param name="what">Entry path or Id.</param>
		/// <param name="timestamp">The timestamp.</param>
		/// <returns>
		/// Whether an entry exists and was updated after the specified timestamp.
		/// </returns>
		public bool Exists(String what, DateTime timestamp)
		{
			_lock.EnterReadLock();
			try
			{
				String path;
				if (DirectoryUtil.IsId(what))
				{
					// Unlike the other lookups, an unknown id gives false here instead of a fault.
					if (!_idMap.TryGetValue(what, out path))
						return false;
				}
				else
					path = what;

				var entry = _root.GetRecursively(DirectoryUtil.SplitPath(path), 0);
				// The comparison is strict, so an entry updated exactly at `timestamp` counts as
				// not changed.
				return entry != null && entry.Entry.UpdatedOn > timestamp;
			}
			finally
			{
				_lock.ExitReadLock();
			}
		}

		/// <summary>
		/// Executes an inline script.
		/// </summary>
		/// <param name="script">The script.</param>
		/// <param name="args">The arguments.</param>
		/// <returns>Result.</returns>
		public ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args)
		{
			return _scriptRunner.ExecuteScript(string.Empty, script, args);
		}

		#endregion
	}
}
