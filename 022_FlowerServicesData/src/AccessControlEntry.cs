/*
 * Pairs a role name with the Permission flags granted to that role, serialized in the directory
 * namespace.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class AccessControlEntry
    {
        [DataMember]
        public string Role { get; set; }

        [DataMember]
        public Permission Permission { get; set; }
    }
}
