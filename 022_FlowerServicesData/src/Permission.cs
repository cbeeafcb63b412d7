/*
 * Combinable access rights for an AccessControlEntry; for example, Read | Write | CreateChildren
 * gives 0x007.
 */
using System;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    [Flags]
    public enum Permission
    {
        [EnumMember]
        Read = 0x001,

        [EnumMember]
        Write = 0x002,

        [EnumMember]
        CreateChildren = 0x004
    }
}
