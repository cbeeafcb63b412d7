/*
 * Directory entry holding its configuration as a Blob, so BlobFormat states how those bytes are
 * encoded.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Processor : DirectoryEntry
    {
        [DataMember]
        public Blob Configuration { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
