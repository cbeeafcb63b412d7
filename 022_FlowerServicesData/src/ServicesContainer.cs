/*
 * Defines a serializable directory entry that carries a configuration blob and sends visitors to
 * their handler for this type.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data {
    [DataContract(Namespace = "http://flower.codeplex.com/schemas/data/directory")]
    public class ServicesContainer : DirectoryEntry {

        #region Properties

        [DataMember]
        public Blob Configuration { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Passing this, typed as ServicesContainer, picks the visitor's Visit overload for this
        /// type at compile time.
        /// </summary>
        public override void AcceptVisitor(IDirectoryEntryVisitor visitor) {
            visitor.Visit(this);
        }
        #endregion Methods
    }
}
