/*
 * Abstract base for every directory item, with an id, a name, created and updated timestamps, and
 * an access control list. Subclasses add their own payload and implement AcceptVisitor, so callers
 * can branch on the concrete type without casting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    /// <summary>
    /// The serializer can only read back derived types listed here, so each new subclass needs its
    /// own entry.
    /// </summary>
    [KnownType(typeof(Assembly))]
    [KnownType(typeof(Link))]
    [KnownType(typeof(Folder))]
    [KnownType(typeof(DirectoryEntryInfo))]
    [KnownType(typeof(Message))]
    [KnownType(typeof(Processor))]
    [KnownType(typeof(Process))]
    [KnownType(typeof(ServiceContainer))]
    [KnownType(typeof(Set))]
    [KnownType(typeof(State))]
    [KnownType(typeof(Workflow))]
    [KnownType(typeof(Role))]
    [DataContract(Namespace = XmlNamespace.Directory)]
    public abstract class DirectoryEntry
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public DateTime CreatedOn { get; set; }

        [DataMember]
        public DateTime UpdatedOn { get; set; }

        [DataMember]
        public ICollection<AccessControlEntry> AccessControlList { get; set; }

        protected DirectoryEntry()
        {
            this.AccessControlList = new List<AccessControlEntry>();
        }

        public abstract void AcceptVisitor(IDirectoryEntryVisitor visitor);

        /// <summary>
        /// The serializer skips constructors, so a payload without the list would leave it null.
        /// This hook restores an empty list.
        /// </summary>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context)
        {
            if (this.AccessControlList == null)
            {
                this.AccessControlList = new List<AccessControlEntry>();
            }
        }
    }
}
