/*
 * Named script parameter holding a list of directory entries; each element may be any
 * DirectoryEntry subclass the serializer knows.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract]
    public class DirectoryEntryArrayScriptParameter : ScriptParameter
    {
        [DataMember]
        public IList<DirectoryEntry> Value { get; set; }

        public override void AcceptVisitor(IScriptParameterVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
