/*
 * Directory entry whose only added field is a Target string; visitors receive it through
 * Visit(Link).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Link : DirectoryEntry
    {
        [DataMember]
        public string Target { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
