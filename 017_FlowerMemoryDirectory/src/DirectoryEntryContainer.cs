/*
 * Keeps an in-memory tree of directory entries in which each node wraps one entry, tags it with a
 * type derived from the entry's runtime class, and links to a parent and to a list of children.
 * Lookups walk down the tree by name segments, while GetAncestor and GetPath walk up through
 * Parent. Removal detaches a node from its parent's Children, reports each removed id through a
 * callback, and inside a Set also prunes folders left empty.
 */
using Flower.Services.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using DirectoryEntry = Flower.Services.Data.DirectoryEntry;

namespace Flower.MemoryDirectory
{
    internal class DirectoryEntryContainer
    {
        private DirectoryEntry _entry;
        private DirectoryEntryTypes _entryType;

        public DirectoryEntryTypes EntryType
        {
            get { return _entryType; }
        }

        public DirectoryEntry Entry
        {
            get
            {
                return _entry;
            }
            set
            {
                _entry = value;
                // The checks run in this order and the first match wins; a value matching none of
                // these classes leaves EntryType as it was.
                if (value is Services.Data.Assembly)
                    _entryType = DirectoryEntryTypes.Assembly;
                else if (value is Services.Data.Folder)
                    _entryType = DirectoryEntryTypes.Folder;
                else if (value is Services.Data.Link)
                    _entryType = DirectoryEntryTypes.Link;
                else if (value is Services.Data.Message)
                    _entryType = DirectoryEntryTypes.Message;
                else if (value is Services.Data.Process)
                    _entryType = DirectoryEntryTypes.Process;
                else if (value is Services.Data.Processor)
                    _entryType = DirectoryEntryTypes.Processor;
                else if (value is Services.Data.Role)
                    _entryType = DirectoryEntryTypes.Role;
                else if (value is Services.Data.ServiceContainer)
                    _entryType = DirectoryEntryTypes.ServiceContainer;
                else if (value is Services.Data.Set)
                    _entryType = DirectoryEntryTypes.Set;
                else if (value is Services.Data.State)
                    _entryType = DirectoryEntryTypes.State;
                else if (value is Services.Data.Workflow)
                    _entryType = DirectoryEntryTypes.Workflow;
            }
        }

        public DirectoryEntryContainer Parent { get; set; }

        public List<DirectoryEntryContainer> Children { get; private set; }
        
        public DirectoryEntryContainer()
        {
            Children = new List<DirectoryEntryContainer>();
        }

        /// <summary>
        /// Only the parent's Children list is edited; this node's Parent link is kept, so the
        /// search below can still start from the former parent.
        /// </summary>
        public void RemoveFromParent(Action<string> idRemoved)
        {
            Parent.Children.Remove(this);
            idRemoved(Entry.Id);
            // The search starts at the former parent, which is kept after the detach, so pruning
            // only happens inside a Set.
            DirectoryEntryContainer set = Parent.GetAncestor(DirectoryEntryTypes.Set, 0);
            if (set != null) Parent.CutEmptySubsets(idRemoved);
        }

        public int ChildrenCount(DirectoryEntryTypes entryTypes)
        {
            // entryTypes may combine several flags, so this counts every child whose single type
            // is one of them.
            return Children.Count(ent => entryTypes.HasFlag(ent.EntryType));
        }

        /// <summary>
        /// Walks upward from this node: an empty Folder is removed and reported, and then its
        /// parent is checked, since it may now be empty too. The walk stops at the first node that
        /// is not a Folder or still has children.
        /// </summary>
        private void CutEmptySubsets(Action<string> idRemoved)
        {
            if (EntryType == DirectoryEntryTypes.Folder && Children.Count == 0)
            {
                Parent.Children.Remove(this);
                idRemoved(Entry.Id);
                Parent.CutEmptySubsets(idRemoved);
            }
        }
        /// <summary>
        /// The search begins with this node itself, and n counts how many matches to skip. For
        /// example, with a chain Set &gt; Folder &gt; Set and n = 1, a call on the lower Set skips
        /// that Set and returns the upper one; null is returned when the root is passed first.
        /// </summary>
        public DirectoryEntryContainer GetAncestor(DirectoryEntryTypes ancestorEntryTypes, int n)
        {
            DirectoryEntryContainer current = this;
            do
            {
                if (ancestorEntryTypes.HasFlag(current.EntryType))
                {
                    if (n > 0) --n;
                    else
                    {
                        return current;
                    }
                }
                current = current.Parent;
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// This node followed by all the nodes below it.
        /// </summary>
        public IEnumerable<DirectoryEntryContainer> GetSubtree()
        {
            // The order is depth-first, with each node listed before its children.
            return new[] { this }.Concat(Children.SelectMany(child => child.GetSubtree()));
        }

        public string GetPath()
        {
            DirectoryEntryContainer current = this;
            List<string> pathList = new List<string>();
            // The loop stops before the root, so the root's name is left out: for root > a > b
            // this gives "/a/b", and for the root itself "/".
            do
            {
                pathList.Add(current.Entry.Name);
                current = current.Parent;
            }
            while (current?.Parent != null);
            pathList.Reverse();
            return "/" + string.Join("/", pathList);
        }

        /// <summary>
        /// Follows the first child whose name matches each segment, starting at index i, and stops
        /// at the first segment with no match. depth is the index of that segment: for path a/b/c
        /// where only a/b exists, a call with i = 0 returns b with depth 2.
        /// </summary>
        public DirectoryEntryContainer GetDeepestExistingRecursively(string[] path, int i, out int depth)
        {
            depth = i;
            if (i == path.Length) return this;
            string name = path[i];
            foreach (DirectoryEntryContainer existingEntry in Children)
            {
                if (existingEntry.Entry.Name == name)
                {
                    return existingEntry.GetDeepestExistingRecursively(path, i + 1, out depth);
                }
            }
            return this;
        }

        /// <summary>
        /// Like the method above, but it returns null unless every remaining segment is found.
        /// </summary>
        public DirectoryEntryContainer GetRecursively(string[] path, int i)
        {
            if (i == path.Length)
                return this;

            string name = path[i];
            foreach (DirectoryEntryContainer existingEntry in Children)
            {
                if (existingEntry.Entry.Name == name)
                {
                    return existingEntry.GetRecursively(path, i + 1);
                }
            }

            return null;
        }
    }
}
