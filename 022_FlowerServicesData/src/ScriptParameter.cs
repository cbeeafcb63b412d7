/*
 * Abstract base for named script parameters. Each concrete subclass carries one typed Value and
 * sends itself to the matching IScriptParameterVisitor overload.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    /// <summary>
    /// Only subclasses listed here can be read back through a base-typed member, so a new parameter
    /// type needs an entry here.
    /// </summary>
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
    [DataContract(Namespace = XmlNamespace.Directory)]
    public abstract class ScriptParameter
    {
        [DataMember]
        public string Name { get; set; }

        protected ScriptParameter()
        {

        }

        public abstract void AcceptVisitor(IScriptParameterVisitor visitor);
    }
}
