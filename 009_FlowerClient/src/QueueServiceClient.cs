using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.Client
{
    /// <summary>
    ///   Proxy for <see cref="IQueueService"/>.
    /// </summary>
    public class QueueServiceClient : IQueueService
    {
        /// <summary>
        /// Every operation goes through this one wrapper; it is set once in the constructor and
        /// never replaced, so all calls share its endpoint and binding.
        /// </summary>
        private readonly WcfClient<IQueueService> _client;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueServiceClient"/>
        /// class.
        /// </summary>
        public QueueServiceClient()
        {
            // Uses the default endpoint configuration for IQueueService, so the application's
            // configuration must define exactly one usable endpoint for that contract.
            _client = new WcfClient<IQueueService>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        public QueueServiceClient(string endpointConfigurationName)
        {
            // The name must match an endpoint element in the application's configuration,
            // otherwise construction or the first call fails.
            _client = new WcfClient<IQueueService>(endpointConfigurationName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public QueueServiceClient(string endpointConfigurationName,
                                   string remoteAddress)
        {
            // The address given as a string overrides the address in the named configuration while
            // keeping its binding settings.
            _client = new WcfClient<IQueueService>(endpointConfigurationName,
                                                    remoteAddress);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="endpointConfigurationName">
        /// Name of the endpoint configuration.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public QueueServiceClient(string endpointConfigurationName,
                                   EndpointAddress remoteAddress)
        {
            // Same as the string overload, but takes an already parsed EndpointAddress, so
            // identity and headers can be supplied too.
            _client = new WcfClient<IQueueService>(endpointConfigurationName,
                                                    remoteAddress);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueServiceClient"/>
        /// class.
        /// </summary>
        /// <param name="binding">
        /// The binding.
        /// </param>
        /// <param name="remoteAddress">
        /// The remote address.
        /// </param>
        public QueueServiceClient(Binding binding,
                                   EndpointAddress remoteAddress)
        {
            // Bypasses configuration files entirely; both binding and address must be complete
            // here.
            _client = new WcfClient<IQueueService>(binding, remoteAddress);
        }

        /// <summary>
        /// Enqueues the specified message at the specified recipient’s queue
        /// wrapped in a new unit of work.
        /// </summary>
        /// <param name="recipient">The recipient.</param>
        /// <param name="message">The message.</param>
        /// <returns>The assigned id.</returns>
        public Guid Enqueue(string recipient, Blob message)
        {
            // Unlike DirectoryClient, queue calls do not translate communication errors, so
            // callers see raw CommunicationException and FaultException.
            return _client.Eval(
                svc => svc.Enqueue(recipient, message));
        }

        /// <summary>
        /// Dequeues the earliest, but only if already in the queue, message of
        /// the specified <paramref name="recipient"/> wrapped in a new unit of
        /// work.
        /// </summary>
        /// <param name="recipient">The recipient.</param>
        /// <param name="waiterPid">
        /// The pid of the process waiting for the message.
        /// </param>
        /// <returns>Earliest message.</returns>
        public Blob Dequeue(string recipient, string waiterPid)
        {
            // The waiter pid is passed through unchanged; the service decides what happens when no
            // message is queued yet.
            return _client.Eval(
                svc => svc.Dequeue(recipient, waiterPid));
        }

        /// <summary>
        /// Gets the recipients.
        /// </summary>
        /// <param name="start">The start.</param>
        /// <param name="limit">The limit.</param>
        /// <returns>Recipients.</returns>
        public IList<string> GetRecipients(long start, long limit)
        {
            // Start and limit are forwarded as given; paging across calls depends on the service
            // returning recipients in a stable order.
            return _client.Eval(
                svc => svc.GetRecipients(start, limit));
        }

        /// <summary>
        /// Gets the messages by id.
        /// </summary>
        /// <param name="ids">The ids.</param>
        /// <returns>Only the found messages.</returns>
        public IList<QueueServiceMessage> GetMessagesById(IList<Guid> ids)
        {
            // Ids with no matching message are left out of the result rather than returned as
            // null, so the result may be shorter than the input.
            return _client.Eval(
                svc => svc.GetMessagesById(ids));
        }

        /// <summary>
        /// Gets the messages by recipient.
        /// </summary>
        /// <param name="recipients">The recipients.</param>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <returns>Only the found messages.</returns>
        public IList<QueueServiceMessage> GetMessagesByRecipient(IList<string> recipients, DateTime? start, DateTime? end)
        {
            // Start and end are nullable and forwarded as is, so a null bound is left for the
            // service to interpret.
            return _client.Eval(
                svc => svc.GetMessagesByRecipient(recipients, start, end));
        }

        /// <summary>
        /// Exports the recipients that start with any of the specified strings.
        /// </summary>
        /// <param name="recipients">
        /// A list of strings that recipients must start with.
        /// </param>
        /// <returns>The export package.</returns>
        /// <remarks>
        /// The entire list of messages is exported for each recipient as-is.
        /// </remarks>
        public IList<Recipient> ExportRecipients(
            IList<string> recipients)
        {
            // Each string is a prefix, so one entry can select many recipients and overlapping
            // prefixes select the same recipient more than once.
            return _client.Eval(
                svc => svc.ExportRecipients(recipients));
        }

        /// <summary>
        /// Imports the recipients.
        /// </summary>
        /// <param name="recipients">The recipients.</param>
        /// <remarks>
        /// Queues are imported one by one. For each queue it is checked whether
        /// it already exists based on its recipient key. If it does exist, the 
        /// timestamps of each messages are compared. If there is no messages 
        /// recorded for the exact timestamp, it is added. If the message 
        /// already exists, it is ignored. If on the other hand it does not 
        /// exist, the queue is created as-is with the new messages.
        /// </remarks>
        public void ImportRecipients(IList<Recipient> recipients)
        {
            // Exec is used because the operation returns nothing; any error from the service is
            // raised here.
            _client.Exec(
                svc => svc.ImportRecipients(recipients));
        }

        /// <summary>
        /// Deletes the messages with the specified id.
        /// </summary>
        /// <param name="ids">The ids.</param>
        public void RemoveMessages(IList<Guid> ids)
        {
            // Ids that match no message are handled by the service; this proxy performs no check
            // of its own.
            _client.Exec(
                svc => svc.RemoveMessages(ids));
        }

        /// <summary>
        /// Removes the all messages addressed to recipients starting with any 
        /// of the specified strings.
        /// </summary>
        /// <param name="recipients">
        /// A list of strings that recipients must start with.
        /// </param>
        public void RemoveRecipients(IList<string> recipients)
        {
            // Prefix matching applies here too, so a short prefix removes every queue that starts
            // with it.
            _client.Exec(
                svc => svc.RemoveRecipients(recipients));
        }
    }
}
