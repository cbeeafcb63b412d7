/*
 * Encodings a Blob's Data may use: XML as text, binary XML, gzip-compressed XML, or JSON.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public enum BlobFormat
    {
        [EnumMember]
        TextXml,
        [EnumMember]
        BinXml,
        [EnumMember]
        GZipXml,
        [EnumMember]
        Json
    }
}
