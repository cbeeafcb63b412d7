using System;
using System.Collections.Generic;
using System.ServiceModel;
using Flower.Services.Data;
using Flower.Services;

namespace Flower.Directory.Host.Service
{
	/// <summary>
	/// Directory implementation hosting directory using WCF.
	/// </summary>
	[ServiceBehavior(InstanceContextMode= InstanceContextMode.Single)]
	public class Directory : IDirectory
	{
		/// <summary>
		/// Every operation forwards unchanged to this instance, so argument rules, null handling
		/// and errors are those of the wrapped directory. The WCF host is given one ready-made
		/// object, which WCF accepts only with InstanceContextMode.Single. As a result, all clients
		/// share this instance, and with the default concurrency mode their calls are handled one
		/// at a time.
		/// </summary>
		private readonly IDirectory _directory;
		/// <summary>
		/// Initialize new instance of <see cref="Directory"/>.
		/// </summary>
		public Directory(IDirectory directory)
		{
			// DoStart builds this wrapper only after checking that the directory is set.
			_directory= directory;
		}
		/// <summary>
		/// Get path to directory entry or link by its id.
		/// </summary>
		public string GetPathById(string id)
		{
			return _directory.GetPathById(id);
		}
		/// <summary>
		/// Get full information about directory entry or link.
		/// </summary>
		public DirectoryEntry Get(string what)
		{
			return _directory.Get(what);
		}
		/// <summary>
		/// Get brief information about directory entry or link.
		/// </summary>
		public DirectoryEntryInfo GetInfo(string what)
		{
			return _directory.GetInfo(what);
		}
		/// <summary>
		/// Get children of directory entry or its link, with optional filtering, sorting, and paging.
		/// </summary>
		public IList<DirectoryEntry> GetChildren(string parent, DirectoryEntryTypes entryTypes, 
			SortProperty property, SortOrder order, long offset, long limit)
		{
			// Offset and limit pass through as given; paging is applied by the wrapped directory.
			return _directory.GetChildren(parent, entryTypes, property, order, offset, limit);
		}
		/// <summary>
		/// Get brief information about children of directory entry or its link, with optional filtering, sorting, and paging.
		/// </summary>
		public IList<DirectoryEntryInfo> GetChildrenInfo(string parent, DirectoryEntryTypes entryTypes, 
			SortProperty property, SortOrder order, long offset, long limit)
		{
			return _directory.GetChildrenInfo(parent, entryTypes, property, order, offset, limit);
		}
		/// <summary>
		/// Get the number of children of directory entry or its link, with optional filtering.
		/// </summary>
		public long CountChildren(string parent, DirectoryEntryTypes entryTypes)
		{
			return _directory.CountChildren(parent, entryTypes);
		}
		/// <summary>
		/// Get nth ancestor of the specified directory entry or link, with optional filtering.
		/// </summary>
		public DirectoryEntry GetAncestor(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
		{
			return _directory.GetAncestor(child, n, ancestorEntryTypes);
		}
		/// <summary>
		/// Get brief information about nth ancestor of the specified directory entry or link, with optional filtering.
		/// </summary>
		public DirectoryEntryInfo GetAncestorInfo(string child, int n, DirectoryEntryTypes ancestorEntryTypes)
		{
			return _directory.GetAncestorInfo(child, n, ancestorEntryTypes);
		}
		/// <summary>
		/// Create or update new directory entry.
		/// </summary>
		/// <remarks>Update directory entry if <paramref name="entry"/> contains non-empty
		/// <see cref="DirectoryEntry.Id"/> and non-empty <see cref="DirectoryEntry.Path"/>.
		/// Create new directory entry if <paramref name="entry"/> contains either empty
		/// <see cref="DirectoryEntry.Id"/> or empty <see cref="DirectoryEntry.Path"/>, which means
		/// that any of these two properties can be used to uniquely identify new directory
		/// entry.</remarks>
		public string Save(string parent, DirectoryEntry entry)
		{
			return _directory.Save(parent, entry);
		}
		/// <summary>
		/// Move directory entry or link to new parent.
		/// </summary>
		public void Move(string what, string where)
		{
			_directory.Move(what, where);
		}
		/// <summary>
		/// Remove directory entry or link (and for directory entry also all its links).
		/// </summary>
		public void Remove(string what)
		{
			_directory.Remove(what);
		}
		/// <summary>
		/// Check if directory entry, link, or any directory entry or link which has
		/// in its path the specified link exists since the specified timestamp. 
		/// </summary>
		public bool Exists(string what, DateTime timestamp)
		{
			return _directory.Exists(what, timestamp);
		}
		/// <summary>
		/// Execute script from directory entry, link, or raw text passing specified
		/// arguments to it, and return whatever it returns.
		/// </summary>
		public ICollection<ScriptParameter> ExecuteScript(string script, ICollection<ScriptParameter> args)
		{
			return _directory.ExecuteScript(script, args);
		}
	}
}
