/*
 * Byte payload tagged with the BlobFormat that tells readers how to interpret Data.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public class Blob
    {
        [DataMember]
        public BlobFormat Format { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }
}
