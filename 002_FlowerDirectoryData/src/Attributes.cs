/*
 * Declares the enumerations shared by the directory data contracts: flags for entry kinds,
 * encodings for blob bytes, sort keys and directions, and permission flags.
 */
namespace Flower.Directory.Data {
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = XmlNamespace.Value)]
    [Flags]
    public enum DirectoryEntryTypes {
        [EnumMember]
        Assembly = 1,
        [EnumMember]
        Folder = 2,
        [EnumMember]
        Link = 4,
        [EnumMember]
        Message = 8,
        [EnumMember]
        Process = 16,
        [EnumMember]
        Processor = 32,
        [EnumMember]
        Role = 64,
        [EnumMember]
        ServicesContainer = 128,
        [EnumMember]
        Set = 256,
        [EnumMember]
        State = 512,
        [EnumMember]
        Workflow = 1024,
        /// <summary>
        /// All is the sum of the eleven single-bit kinds, 1 through 1024, so it equals 2^11 - 1 and
        /// sets every bit from 0 to 10.
        /// </summary>
        [EnumMember]
        All = 2047
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public enum BlobFormat {
        [EnumMember]
        TextXml = 0,
        [EnumMember]
        BinXml = 1,
        [EnumMember]
        GZipXml = 2
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public enum SortProperty {
        /// <summary>
        /// Default is 0, so an unset SortProperty reads as Default.
        /// </summary>
        [EnumMember]
        Default = 0,
        [EnumMember]
        Name = 1,
        [EnumMember]
        UpdatedOn = 2,
        [EnumMember]
        CreatedOn = 3
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public enum SortOrder {
        /// <summary>
        /// Asc is 0, so an unset SortOrder reads as Asc.
        /// </summary>
        [EnumMember]
        Asc = 0,
        [EnumMember]
        Desc = 1
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    [Flags]
    public enum Permission {
        [EnumMember]
        Read = (1 << 0),
        [EnumMember]
        Write = (1 << 1),
        [EnumMember]
        CreateChildren = (1 << 2)
    }
}
