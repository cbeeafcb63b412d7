/*
 * Pairs a role name with the Permission flags granted to it, serialized as a data contract.
 */
namespace Flower.Directory.Data {
    using System.Runtime.Serialization;

    [DataContract(Namespace = XmlNamespace.Value)]
    public class AccessControlEntry {
        [DataMember]
        public string Role { get; set; }

        [DataMember]
        public Permission Permission { get; set; }
    }
}
