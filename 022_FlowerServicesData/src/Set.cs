/*
 * Directory entry holding a MessageType name and an integer Capacity; visitors receive it through
 * Visit(Set).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Set : DirectoryEntry
    {
        [DataMember]
        public string MessageType { get; set; }

        [DataMember]
        public int Capacity { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
