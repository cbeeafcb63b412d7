/*
 * Hosts the queue operations as a WCF service that forwards each call to an inner IQueueService,
 * with one instance serving all clients concurrently. Only Enqueue and Dequeue carry transactional
 * operation behaviour; the methods for browsing recipients and messages, importing, exporting and
 * removing forward without requiring a transaction scope.
 */
using System;
using System.Collections.Generic;
using Flower.Services.Data;
using System.ServiceModel;
using System.Transactions;

namespace Flower.Services.Host
{
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, 
                   ConcurrencyMode = ConcurrencyMode.Multiple,
                   ReleaseServiceInstanceOnTransactionComplete = false,
                   TransactionIsolationLevel = IsolationLevel.ReadCommitted)]
  internal class QueueService : IQueueService
  {
    private readonly IQueueService _queueService;

    public QueueService(IQueueService queueService)
    {
      _queueService = queueService;
    }

    /// <summary>
    /// Runs in a flowed or new transaction and is completed automatically unless the inner call
    /// throws.
    /// </summary>
    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public Guid Enqueue(string recipient, Blob message)
    {
      return _queueService.Enqueue(recipient, message);
    }

    /// <summary>
    /// Same transactional behaviour as Enqueue, so an exception from the inner service aborts the
    /// transaction it ran in.
    /// </summary>
    [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
    public Blob Dequeue(string recipient, string waiterPid)
    {
      return _queueService.Dequeue(recipient, waiterPid);
    }

    /// <summary>
    /// No OperationBehavior here, so WCF does not require a transaction scope for this method or
    /// the ones below it.
    /// </summary>
    public IList<string> GetRecipients(long start, long limit)
    {
      return _queueService.GetRecipients(start, limit);
    }

    public IList<QueueServiceMessage> GetMessagesById(IList<Guid> ids)
    {
      return _queueService.GetMessagesById(ids);
    }

    public IList<QueueServiceMessage> GetMessagesByRecipient(IList<string> recipients, DateTime? start, DateTime? end)
    {
      return _queueService.GetMessagesByRecipient(recipients, start, end);
    }

    public IList<Recipient> ExportRecipients(IList<string> recipients)
    {
      return _queueService.ExportRecipients(recipients);
    }

    public void ImportRecipients(IList<Recipient> recipients)
    {
      _queueService.ImportRecipients(recipients);
    }

    public void RemoveMessages(IList<Guid> ids)
    {
      _queueService.RemoveMessages(ids);
    }

    public void RemoveRecipients(IList<string> recipients)
    {
      _queueService.RemoveRecipients(recipients);
    }
  }
}
