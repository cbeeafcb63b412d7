/*
 * Finds directory entries whose path matches a pattern split into segments by
 * DirectoryUtil.SplitPath. A segment may be a literal name, "*x", "x*", "*x*" or "**".
 * FindRecursively descends from the root and matches one segment per level until it reaches a
 * "**". From there, FindRecursivelyByPathEnd walks the whole subtree and matches the pattern tail
 * against the end of each walked path. Children are read in pages, and the results are filtered by
 * entry kind through a visitor that sets a match flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Flower.Services;
using Flower.Services.Data;
using Flower.Directory.Util;

namespace Flower.Directory.Management
{
	public static class DirectoryFind
	{
		public static ICollection<DirectoryEntry> Find(
			this IDirectory dir, string what, DirectoryEntryTypes entryTypes)
		{
			// Collects every matching entry while the tree is walked; enumeration order of a
			// ConcurrentBag is unspecified, so results carry no particular order.
			var found = new ConcurrentBag<DirectoryEntry>();
			FindRecursively(dir, found, dir.Get("/"), DirectoryUtil.SplitPath(what));
			var typesMatcher = new DirectoryEntryTypesMatcher(entryTypes);
			// One matcher is reused; each AcceptVisitor overwrites Match before it is read, and an
			// entry that dispatches to the DirectoryEntryInfo overload throws.
			return found.Where(ent =>
			{
				ent.AcceptVisitor(typesMatcher);
				return typesMatcher.Match;
			}).ToList();
		}

		/// <summary>
		/// currentPath is shared across the recursion and holds names from the first entry below
		/// the "**" level down to this one. It is pushed on entry and popped on exit so siblings
		/// see the same prefix. Every entry in the subtree is visited whether or not it matches.
		/// </summary>
		private static void FindRecursivelyByPathEnd(IDirectory dir, ConcurrentBag<DirectoryEntry> found, 
			DirectoryEntry parent, string[] path, int pathStart, List<string> currentPath)
		{
			currentPath.Add(parent.Name);
			// A trailing "**" accepts every entry in the subtree without comparing names.
			if (path[path.Length - 1] == "**")
			{
				found.Add(parent);
				foreach (var child in EnumerateChildren(dir, parent.Id))
				{
					FindRecursivelyByPathEnd(dir, found, child, path, pathStart, currentPath);
				}
			}
			else
			{
				bool excludedByJokerMatch = false;
				// Compares pattern segments from the last one backward against currentPath from
				// its end. Example: pattern ["A","**","x*"] with pathStart 1 at currentPath
				// ["B","xyz"]: "x*" matches "xyz", then "**" stops the loop, so the entry is
				// added; at ["B"] "x*" fails against "B".
				for (int i = 1; i <= path.Length - pathStart; ++i)
				{
					var pathElem = path[path.Length - i];
					var currentPathIndex = currentPath.Count - i;
					// Matching stops at an earlier "**", which counts as a match; a walked path
					// shorter than the tail does not match.
					if (pathElem == "**")
					{
						break;
					}
					if (currentPathIndex < 0)
					{
						excludedByJokerMatch = true;
						break;
					}
					if (pathElem.StartsWith("*") && !pathElem.EndsWith("*"))
					{
						pathElem = pathElem.TrimStart('*');
						if (currentPath[currentPathIndex].EndsWith(pathElem, StringComparison.Ordinal))
						{
							continue;
						}
						excludedByJokerMatch = true;
						break;
					}
					if (pathElem.EndsWith("*") && !pathElem.StartsWith("*"))
					{
						pathElem = pathElem.TrimEnd('*');
						if (currentPath[currentPathIndex].StartsWith(pathElem, StringComparison.Ordinal))
						{
							continue;
						}
						excludedByJokerMatch = true;
						break;
					}
					// A lone "*" trims to an empty string, and IndexOf of an empty string returns
					// 0, so it matches any name.
					if (pathElem.EndsWith("*") && pathElem.StartsWith("*"))
					{
						pathElem = pathElem.Trim('*');
						if (currentPath[currentPathIndex].IndexOf(pathElem, 0, StringComparison.Ordinal) >= 0)
						{
							continue;
						}
						excludedByJokerMatch = true;
						break;
					}
					if (!currentPath[currentPathIndex].Equals(pathElem, StringComparison.Ordinal))
					{
						excludedByJokerMatch = true;
						break;
					}
				}
				if (!excludedByJokerMatch)
				{
					found.Add(parent);
				}
				foreach (var child in EnumerateChildren(dir, parent.Id))
				{
					FindRecursivelyByPathEnd(dir, found, child, path, pathStart, currentPath);
				}
			}
			
			// Restores currentPath to the caller's state before returning to the parent level.
			currentPath.RemoveAt(currentPath.Count - 1);
		}

		private static void FindRecursively(IDirectory dir, ConcurrentBag<DirectoryEntry> found, 
			DirectoryEntry parent, string[] path, int i = 0)
		{
			// All segments consumed: the entry reached is a match, so an empty pattern yields the
			// root itself.
			if (i == path.Length)
			{
				found.Add(parent);
				return;
			}
			var name = path[i];
			if (name == "**")
			{
				foreach (var child in EnumerateChildren(dir, parent.Id))
				{
					FindRecursivelyByPathEnd(dir, found, child, path, i, new List<string>());
				}
				return;
			}
			if (name.StartsWith("*") && !name.EndsWith("*"))
			{
				name = name.TrimStart('*');
				foreach (var child in EnumerateChildren(dir, parent.Id))
				{
					if (!child.Name.EndsWith(name, StringComparison.Ordinal))
					{
						continue;
					}
					FindRecursively(dir, found, child, path, i + 1);
				}
				return;
			}
			if (name.EndsWith("*") && !name.StartsWith("*"))
			{
				name = name.TrimEnd('*');
				foreach (var child in EnumerateChildren(dir, parent.Id))
				{
					if (!child.Name.StartsWith(name, StringComparison.Ordinal))
					{
						continue;
					}
					FindRecursively(dir, found, child, path, i + 1);
				}
				return;
			}
			if (name.EndsWith("*") && name.StartsWith("*"))
			{
				name = name.Trim('*');
				foreach (var child in EnumerateChildren(dir, parent.Id))
				{
					if (child.Name.IndexOf(name, 0, StringComparison.Ordinal) < 0)
					{
						continue;
					}
					FindRecursively(dir, found, child, path, i + 1);
				}
				return;
			}
			foreach (var child in EnumerateChildren(dir, parent.Id))
			{
				if (!child.Name.Equals(name, StringComparison.Ordinal))
				{
					continue;
				}
				FindRecursively(dir, found, child, path, i + 1);
				// Stops at the first child with this exact name; further children with the same
				// name are not searched.
				break;
			}
		}

		/// <summary>
		/// Pages through children lazily: the calls pass (offset, limit) as (0,100), (100,200),
		/// (200,300) and so on, stopping after a call returns no children, so one final empty
		/// request is always made.
		/// </summary>
		private static IEnumerable<DirectoryEntry> EnumerateChildren(IDirectory dir, string parent)
		{
			int offset = 0;
			const int batchSize = 100;
			int limit = batchSize;
			while (true)
			{
				var children = dir.GetChildren(parent, DirectoryEntryTypes.All, SortProperty.Default, SortOrder.Asc,
					offset, limit);
				foreach (var child in children)
				{
					yield return child;
				}
				offset = limit;
				limit += batchSize;
				if (children.Count <= 0)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Visitor that records whether the visited entry's kind is set in the filter flags; each
		/// Visit overload tests its own DirectoryEntryTypes flag.
		/// </summary>
		private class DirectoryEntryTypesMatcher : IDirectoryEntryVisitor
		{
			private readonly DirectoryEntryTypes _filter;

			public bool Match { get; private set; }

			public DirectoryEntryTypesMatcher(DirectoryEntryTypes filter)
			{
				_filter = filter;
			}

			public void Visit(Assembly assembly)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Assembly);
			}

			public void Visit(Folder folder)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Folder);
			}

			public void Visit(Link link)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Link);
			}

			public void Visit(Message message)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Message);
			}

			public void Visit(Process process)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Process);
			}

			public void Visit(Processor processor)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Processor);
			}

			public void Visit(Role role)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Role);
			}

			public void Visit(ServiceContainer serviceContainer)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.ServiceContainer);
			}

			public void Visit(Set set)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Set);
			}

			public void Visit(State state)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.State);
			}

			public void Visit(Services.Data.Workflow workflow)
			{
				Match = _filter.HasFlag(DirectoryEntryTypes.Workflow);
			}

			public void Visit(DirectoryEntryInfo directoryEntryInfo)
			{
				throw new InvalidOperationException();
			}
		}
	}
}
