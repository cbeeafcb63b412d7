/*
 * Directory entry whose Data holds a Blob payload; visitors receive it through Visit(State).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class State : DirectoryEntry
    {
        [DataMember]
        public Blob Data { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
