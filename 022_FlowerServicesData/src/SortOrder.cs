/*
 * Sort direction, either ascending (Asc) or descending (Desc), serialized in the directory
 * namespace.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public enum SortOrder
    {
        [EnumMember]
        Asc,
        [EnumMember]
        Desc
    }
}
