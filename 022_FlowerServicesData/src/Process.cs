/*
 * Directory entry whose Workflow field is a plain string, not a Workflow object; dispatched
 * through Visit(Process).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Process : DirectoryEntry
    {
        [DataMember]
        public string Workflow { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
