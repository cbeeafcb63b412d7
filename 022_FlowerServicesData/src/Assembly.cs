/*
 * Directory entry that carries raw assembly bytes in Image; AcceptVisitor passes it to the
 * visitor's Visit(Assembly) overload.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Assembly : DirectoryEntry
    {
        [DataMember]
        public byte[] Image { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
