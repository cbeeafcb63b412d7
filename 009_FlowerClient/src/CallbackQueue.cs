using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Client
{
    /// <summary>
    /// With a single instance, every call the host receives uses the same recipient map.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal class CallbackQueue : IQueueService
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(CallbackQueue).FullName);

        /// <summary>
        /// The concurrent map lets registrations and deliveries run on different threads without
        /// further locking.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<Blob>>
            _recipients = new ConcurrentDictionary<string, Action<Blob>>();

        public void AddRecipient(string recipient, Action<Blob> handler)
        {
            // If the recipient already has a handler, the new handler replaces it rather than
            // being added beside it.
            _recipients.AddOrUpdate(recipient, handler, (rcp, h) => handler);
        }

        public void RemoveRecipient(string recipient)
        {
            Action<Blob> h;
            // Removing a recipient that was never registered does nothing and raises no error.
            _recipients.TryRemove(recipient, out h);
        }

        public Guid Enqueue(string recipient, Blob message)
        {
            try
            {
                Action<Blob> h;
                // A message for a recipient with no handler is dropped without any error or log
                // entry.
                if (_recipients.TryGetValue(recipient, out h))
                {
                    // The handler runs on the calling thread before Enqueue returns. Any exception
                    // it throws is logged and then passed back up to the caller.
                    h(message);
                }
                // Nothing is stored, so there is no message id to report, and the empty Guid is
                // returned instead.
                return default(Guid);
            }
            catch (Exception ex)
            {
                Log.Error("Enqueue failed.", ex);
                throw;
            }
        }

        public Blob Dequeue(string recipient, string waiterPid)
        {
            // Each member from here on only logs an error and throws NotSupportedException.
            Log.Error("Dequeue is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public IList<string> GetRecipients(long start, long limit)
        {
            Log.Error("GetRecipients is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public IList<QueueServiceMessage> GetMessagesById(IList<Guid> ids)
        {
            Log.Error("GetMessagesById is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public IList<QueueServiceMessage> GetMessagesByRecipient(IList<string> recipients, DateTime? start, DateTime? end)
        {
            Log.Error("GetMessagesByRecipient is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public IList<Recipient> ExportRecipients(IList<string> recipients)
        {
            Log.Error("ExportRecipients is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public void ImportRecipients(IList<Recipient> recipients)
        {
            Log.Error("ImportRecipients is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public void RemoveMessages(IList<Guid> ids)
        {
            Log.Error("RemoveMessages is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }

        public void RemoveRecipients(IList<string> recipients)
        {
            Log.Error("RemoveRecipients is not supported by CallbackQueue.");
            throw new NotSupportedException();
        }
    }
}
