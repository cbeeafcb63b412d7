/*
 * Directory entry listing user names in Users; the constructor starts that collection empty.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Role : DirectoryEntry
    {
        [DataMember]
        public ICollection<string> Users { get; set; }

        public Role()
            : base()
        {
            this.Users = new List<string>();
        }

        /// <summary>
        /// Constructors do not run during deserialization, so a payload without Users would leave
        /// it null. This hook restores an empty list.
        /// </summary>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context)
        {
            if (this.Users == null)
            {
                this.Users = new List<string>();
            }
        }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
