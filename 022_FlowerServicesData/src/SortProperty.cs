/*
 * Values naming a sort key: Name, UpdatedOn and CreatedOn match DirectoryEntry fields, and Default
 * is listed alongside them.
 */
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    public enum SortProperty
    {
        [EnumMember]
        Default,
        [EnumMember]
        Name,
        [EnumMember]
        UpdatedOn,
        [EnumMember]
        CreatedOn
    }
}
