using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Flower.Services
{
    /// <summary>
    /// Message receiver.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/services/queue-service")]
    public class Recipient
    {
        /// <summary>
        /// Recipient name (id).
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// All messages sent (but not read yet) to this recipient.
        /// </summary>
        [DataMember]
        public IList<QueueServiceMessage> Messages { get; set; }

        /// <summary>
        /// List of recipients waiting for this recipient.
        /// May be empty, if no one is viewing recipient's message box.
        /// </summary>
        [DataMember]
        public IList<string> Waiters { get; set; }

    }
}
