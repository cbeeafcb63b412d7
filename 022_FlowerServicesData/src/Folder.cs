/*
 * Directory entry with no fields beyond the base ones, sent to visitors through Visit(Folder).
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Folder : DirectoryEntry
    {
        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
