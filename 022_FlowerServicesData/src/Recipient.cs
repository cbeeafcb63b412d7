/*
 * Queue-service recipient with a string id, a list of QueueServiceMessage items, and a list of
 * waiter strings.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Flower.Services.Data
{
    [DataContract(Namespace = XmlNamespace.QueueService)]
    public class Recipient
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public IList<QueueServiceMessage> Messages { get; set; }

        [DataMember]
        public IList<string> Waiters { get; set; }
    }
}
