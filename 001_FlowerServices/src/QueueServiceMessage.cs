using System;
using System.Runtime.Serialization;

namespace Flower.Services
{
    /// <summary>
    /// Message used in queue service.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/services/queue-service")]
    public class QueueServiceMessage
    {
        /// <summary>
        /// Key of the queued message; PutOn is stored as UTC, so callers comparing times should
        /// convert local values first.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Message receiver.
        /// </summary>
        [DataMember]
        public string Recipient { get; set; }

        /// <summary>
        /// Message data.
        /// </summary>
        [DataMember]
        public Data.Blob Data { get; set; }

        /// <summary>
        /// Date and time when message was put on queue (UTC).
        /// </summary>
        [DataMember]
        public DateTime PutOn { get; set; }
    }
}
