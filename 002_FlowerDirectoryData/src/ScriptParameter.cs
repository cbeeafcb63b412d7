/*
 * Models named, typed script parameters as a data-contract hierarchy: an abstract base carrying
 * the name and ten subclasses, each holding one Value of a scalar or list type. KnownType entries
 * on the base allow a ScriptParameter-typed member to carry any subclass through serialization,
 * and AcceptVisitor hands each instance to the matching IScriptParameterVisitor overload.
 */
namespace Flower.Directory.Data {
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract(Namespace = XmlNamespace.Value)]
    [KnownType(typeof(BoolScriptParameter))]
    [KnownType(typeof(BoolArrayScriptParameter))]
    [KnownType(typeof(IntScriptParameter))]
    [KnownType(typeof(IntArrayScriptParameter))]
    [KnownType(typeof(DoubleScriptParameter))]
    [KnownType(typeof(DoubleArrayScriptParameter))]
    [KnownType(typeof(StringScriptParameter))]
    [KnownType(typeof(StringArrayScriptParameter))]
    [KnownType(typeof(DirectoryEntryScriptParameter))]
    [KnownType(typeof(DirectoryEntryArrayScriptParameter))]
    public abstract class ScriptParameter {
        /// <summary>
        /// Name is the only shared member; it is not checked for null or uniqueness here.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Overrides call visitor.Visit(this) so the overload matching the concrete subclass runs.
        /// </summary>
        public abstract void AcceptVisitor(IScriptParameterVisitor visitor);
    }

    /// <summary>
    /// The subclasses use DataContract without Namespace, so their contract namespace is the
    /// default one derived from the CLR namespace rather than XmlNamespace.Value; changing that
    /// alters the wire format.
    /// </summary>
    [DataContract]
    public class BoolScriptParameter : ScriptParameter {
        [DataMember]
        public bool Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class IntScriptParameter : ScriptParameter {
        [DataMember]
        public int Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class DoubleScriptParameter : ScriptParameter {
        [DataMember]
        public double Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class StringScriptParameter : ScriptParameter {
        [DataMember]
        public string Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class DirectoryEntryScriptParameter : ScriptParameter {
        /// <summary>
        /// Value is declared as the abstract DirectoryEntry; the KnownType list on DirectoryEntry
        /// is what lets any concrete entry travel here.
        /// </summary>
        [DataMember]
        public DirectoryEntry Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class BoolArrayScriptParameter : ScriptParameter {
        /// <summary>
        /// List values are not initialized by these classes, so Value is null until set or
        /// deserialized.
        /// </summary>
        [DataMember]
        public IList<bool> Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class IntArrayScriptParameter : ScriptParameter {
        [DataMember]
        public IList<int> Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class DoubleArrayScriptParameter : ScriptParameter {
        [DataMember]
        public IList<double> Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class StringArrayScriptParameter : ScriptParameter {
        [DataMember]
        public IList<string> Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }

    [DataContract]
    public class DirectoryEntryArrayScriptParameter : ScriptParameter {
        /// <summary>
        /// Each element is serialized as its concrete DirectoryEntry subclass, which again relies
        /// on the KnownType list of DirectoryEntry.
        /// </summary>
        [DataMember]
        public IList<DirectoryEntry> Value { get; set; }
        public override void AcceptVisitor(IScriptParameterVisitor visitor) {
            visitor.Visit(this);
        }
    }
}
