/*
 * Defines serializable request messages for data contract serialization, holding only settable
 * properties and no behavior, with every contract placed in one shared XML namespace.
 */
using System.Runtime.Serialization;

namespace Sample.DataContracts
{
    internal static class XmlNamespace
    {
        /// <summary>
        /// Every contract attribute here uses this value, so changing it renames all serialized
        /// types at once and stops them matching peers that still use the old namespace.
        /// </summary>
        public const string Value = "http://samples.example/schemas/data/samples";
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class BubbleSortRequest
    {
        [DataMember]
        public int ArraySize { get; set; }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class CallbackRequest
    {
        [DataMember]
        public string Recipient { get; set; }
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class CompetitionRequest
    {
        [DataMember]
        public string ParentId { get; set; }

        [DataMember]
        public int CompetitorsCount { get; set; }

        [DataMember]
        public int IterationsCount { get; set; }
    }


    [DataContract(Namespace = XmlNamespace.Value)]
    public class ForkBombRequest
    {
        [DataMember]
        public int Factor { get; set; }

        [DataMember]
        public int Depth { get; set; }

        [DataMember]
        public PayloadAction Action { get; set; }
    }

    /// <summary>
    /// EnumMember values serialize by name, and None is zero, so a request whose Action was never
    /// set carries None.
    /// </summary>
    [DataContract(Namespace= XmlNamespace.Value)]
    public enum PayloadAction
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Invoke = 1,
        [EnumMember]
        ExecAsync = 2
    }

    [DataContract(Namespace = XmlNamespace.Value)]
    public class MessageChainRequest
    {
        [DataMember]
        public int Depth { get; set; }

        [DataMember]
        public int Factor { get; set; }
    }
}
