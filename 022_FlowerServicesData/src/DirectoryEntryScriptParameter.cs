/*
 * Named script parameter wrapping one directory entry, which may be any DirectoryEntry subclass
 * listed as a known type.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract]
    public class DirectoryEntryScriptParameter : ScriptParameter
    {
        [DataMember]
        public DirectoryEntry Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
