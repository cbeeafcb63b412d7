/*
 * Defines the queue service WCF contract. Enqueue stores a Blob for a recipient and returns a
 * Guid, and later calls fetch or remove messages by lists of Guids. Dequeue takes a recipient and
 * a waiterPid. Other operations page recipient names by start and limit, fetch messages for
 * recipients between nullable start and end times, and export and import Recipient records. Every
 * operation allows transaction flow.
 */
using Flower.Services.Data;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Flower.Services
{
    [ServiceContract(Namespace = XmlNamespace.QueueService)]
    public interface IQueueService
    {
        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        Guid Enqueue(String recipient, Blob message);

        [OperationContract()]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        Blob Dequeue(String recipient, String waiterPid);

        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract()]
        IList<String> GetRecipients(Int64 start, Int64 limit);

        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        IList<QueueServiceMessage> GetMessagesById(IList<Guid> ids);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        IList<QueueServiceMessage> GetMessagesByRecipient(IList<String> recipients, DateTime? start, DateTime? end);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        IList<Recipient> ExportRecipients(IList<String> recipients);

        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        void ImportRecipients(IList<Recipient> recipients);

        [OperationContract]
        [TransactionFlow(TransactionFlowOption.Allowed)]
        void RemoveMessages(IList<Guid> ids);

        [TransactionFlow(TransactionFlowOption.Allowed)]
        [OperationContract]
        void RemoveRecipients(IList<String> recipients);
    }
}
