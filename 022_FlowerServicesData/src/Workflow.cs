/*
 * Directory entry naming a definition type as a string and keeping a collection of preferred
 * processor names, which the constructor starts empty.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Workflow : DirectoryEntry
    {
        [DataMember]
        public string DefinitionType { get; set; }

        [DataMember]
        public ICollection<string> PreferredProcessors { get; set; }

        public Workflow()
            : base()
        {
            this.PreferredProcessors = new List<string>();
        }

        /// <summary>
        /// Deserialization bypasses the constructor, so a payload without PreferredProcessors would
        /// leave it null. This hook keeps it an empty collection instead.
        /// </summary>
        [OnDeserialized]
        protected void OnDeserialized(StreamingContext context)
        {
            if (this.PreferredProcessors == null)
            {
                this.PreferredProcessors = new List<string>();
            }
        }

        public override void AcceptVisitor(IDirectoryEntryVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
