/*
 * Directory entry with only the base fields plus a Type flag value; visitors get it through
 * Visit(DirectoryEntryInfo).
 */
using System;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class DirectoryEntryInfo : DirectoryEntry
    {
        [DataMember]
        public DirectoryEntryTypes Type { get; set; }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
