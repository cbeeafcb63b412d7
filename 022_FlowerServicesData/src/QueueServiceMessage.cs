/*
 * Queue-service message: a Guid id, the recipient's string id, a Blob payload, and a PutOn
 * timestamp, in the queue-service namespace.
 */
using System;
using System.Runtime.Serialization;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.QueueService)]
    public class QueueServiceMessage
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Recipient { get; set; }

        [DataMember]
        public Blob Data { get; set; }

        [DataMember]
        public DateTime PutOn { get; set; }
    }
}
