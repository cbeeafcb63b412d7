/*
 * Defines the data-contract hierarchy of directory entries: an abstract base with identity,
 * timestamps and an access control list, plus one subclass per entry kind adding its own payload.
 * KnownType attributes on the base let a serializer that expects DirectoryEntry read or write any
 * subclass. Each subclass routes itself to IDirectoryEntryVisitor through AcceptVisitor.
 * Collections start as empty lists in constructors and are restored to empty lists after
 * deserialization when they come back null.
 */
namespace Flower.Directory.Data {
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Every concrete subclass must be listed here; without it, a DirectoryEntry-typed member
    /// holding that subclass fails to serialize or deserialize.
    /// </summary>
    [DataContract(Namespace = XmlNamespace.Value)]
    [KnownType(typeof(Assembly))]
    [KnownType(typeof(DirectoryEntryInfo))]
    [KnownType(typeof(Folder))]
    [KnownType(typeof(Link))]
    [KnownType(typeof(Message))]
    [KnownType(typeof(Process))]
    [KnownType(typeof(Processor))]
    [KnownType(typeof(Role))]
    [KnownType(typeof(ServicesContainer))]
    [KnownType(typeof(Set))]
    [KnownType(typeof(State))]
    [KnownType(typeof(Workflow))]
    public abstract class DirectoryEntry {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public DateTime CreatedOn { get; set; }
        [DataMember]
        public DateTime UpdatedOn { get; set; }
        /// <summary>
        /// Holds AccessControlEntry items pairing a role with Permission flags; kept non-null by
        /// the constructor and by the deserialization hook.
        /// </summary>
        [DataMember]
        public ICollection<AccessControlEntry> AccessControlList { get; set; }

        protected DirectoryEntry() {
            AccessControlList = new List<AccessControlEntry>();
        }

        /// <summary>
        /// DataContractSerializer does not run constructors, so this callback is what turns a
        /// missing list into an empty one on deserialized instances.
        /// </summary>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context) {
            //
            //  The assumption here is that we're coming from the WCF side and the access control list is just missing because using
            //  the XmlSerializer leave fields null instead of empty.
            //
            if (AccessControlList == null) {
                AccessControlList = new List<AccessControlEntry>();
            }
        }

        /// <summary>
        /// Each override calls visitor.Visit(this); the compile-time type of this picks the
        /// overload, so a new subclass needs both its own override and a new Visit method on the
        /// interface.
        /// </summary>
        public abstract void AcceptVisitor(IDirectoryEntryVisitor visitor);
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Blob {
        /// <summary>
        /// Format states how the bytes in Data are encoded, as one of the BlobFormat values.
        /// </summary>
        [DataMember]
        public BlobFormat Format { get; set; }
        [DataMember]
        public byte[] Data { get; set; }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Assembly : DirectoryEntry {
        [DataMember]
        public byte[] Image { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class DirectoryEntryInfo : DirectoryEntry {
        /// <summary>
        /// Type is a DirectoryEntryTypes value; nothing here checks that it is a single bit rather
        /// than a combination such as All.
        /// </summary>
        [DataMember]
        public DirectoryEntryTypes Type { get; set; }

        /// <summary>
        /// Dispatches to Visit(DirectoryEntryInfo), so visitors handle it apart from the concrete
        /// kind its Type names.
        /// </summary>
        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    /// <summary>
    /// Adds no fields; a folder carries only the base members.
    /// </summary>
    [DataContract(Namespace = XmlNamespace.Value)]
    public class Folder : DirectoryEntry {
        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Link : DirectoryEntry {
        [DataMember]
        public string Target { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Message : DirectoryEntry {
        /// <summary>
        /// Message and State both wrap their payload in a Blob, so decoding Data depends on reading
        /// Blob.Format first.
        /// </summary>
        [DataMember]
        public Blob Data { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Process : DirectoryEntry {
        /// <summary>
        /// Stored as a plain string, not as a reference to a Workflow entry object.
        /// </summary>
        [DataMember]
        public string Workflow { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Processor : DirectoryEntry {
        /// <summary>
        /// Configuration is a Blob here and in ServicesContainer, so its Format decides how the
        /// bytes are read.
        /// </summary>
        [DataMember]
        public Blob Configuration { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }


    [DataContract(Namespace = XmlNamespace.Value)]
    public class Role : DirectoryEntry {
        [DataMember]
        public ICollection<string> Users { get; set; }

        /// <summary>
        /// Starts Users as an empty list so new roles can be filled without a null check.
        /// </summary>
        public Role() {
            Users = new List<string>();
        }

        /// <summary>
        /// Rebuilds an empty Users list after deserialization, since constructors are skipped
        /// there.
        /// </summary>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context) {
            //
            //  The assumption here is that we're coming from the WCF side and the users list is just missing because using
            //  the XmlSerializer leave fields null instead of empty.
            //
            if (Users == null) {
                Users = new List<string>();
            }
        }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class ServicesContainer : DirectoryEntry {
        [DataMember]
        public Blob Configuration { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Set : DirectoryEntry {
        [DataMember]
        public string MessageType { get; set; }
        /// <summary>
        /// Capacity is a plain int with no range check here; zero or negative values pass through
        /// unchanged.
        /// </summary>
        [DataMember]
        public int Capacity { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class State : DirectoryEntry {
        [DataMember]
        public Blob Data { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class Workflow : DirectoryEntry {
        [DataMember]
        public string DefinitionType { get; set; }
        [DataMember]
        public ICollection<string> PreferredProcessors { get; set; }

        /// <summary>
        /// Same pattern as Role: an empty list on construction, restored after deserialization if
        /// null.
        /// </summary>
        public Workflow() {
            PreferredProcessors = new List<string>();
        }

        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context) {
            //
            //  The assumption here is that we're coming from the WCF side and the preferred processors list is just missing because using
            //  the XmlSerializer leave fields null instead of empty.
            //
            if (PreferredProcessors == null) {
                PreferredProcessors = new List<string>();
            }
        }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
