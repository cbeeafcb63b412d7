/*
 * Directory entry carrying a Blob payload in Data; visitors receive it through Visit(Message).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Message : DirectoryEntry
    {
        [DataMember]
        public Blob Data { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
