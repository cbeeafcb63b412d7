/*
 * Bit flags, one bit per directory entry kind, so a single value can select several kinds at once.
 */
using System;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.Directory)]
    [Flags]
    public enum DirectoryEntryTypes
    {
        /// <summary>
        /// All is the OR of the eleven single bits below, 0x001 through 0x400; for example, Folder
        /// | Link gives 0x006.
        /// </summary>
        [EnumMember]
        All = 0x7FF,

        [EnumMember]
        Assembly = 0x001,

        [EnumMember]
        Folder = 0x002,

        [EnumMember]
        Link = 0x004,

        [EnumMember]
        Message = 0x008,

        [EnumMember]
        Process = 0x010,

        [EnumMember]
        Processor = 0x020,

        [EnumMember]
        Role = 0x040,

        [EnumMember]
        ServiceContainer = 0x080,

        [EnumMember]
        Set = 0x100,

        [EnumMember]
        State = 0x200,

        [EnumMember]
        Workflow = 0x400
    }
}
