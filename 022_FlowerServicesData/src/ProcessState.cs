/*
 * State-service record pairing a Guid id with a Blob payload, in its own XML namespace.
 */
using System;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.StateService)]
    public class ProcessState
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Blob Data { get; set; }
    }
}
