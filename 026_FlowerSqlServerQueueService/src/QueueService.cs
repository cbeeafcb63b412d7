/*
 * Keeps per-recipient message queues in SQL Server through stored procedures and tracks which
 * Flower processes are waiting on them. Enqueue and Dequeue first call DemandLock.Acquire with a
 * resource name built from the recipient, then run dbo.Enqueue or dbo.Dequeue. They use the
 * @ChangeProcessStatus script to set a waiter to Pending when a message arrives, or the caller to
 * Waiting when the queue is empty. Every method opens its own connection from the string resolved
 * in the constructor, so the only shared state is that string and the client. The query methods
 * turn rows into QueueServiceMessage objects, and export and import convert between those rows and
 * Recipient objects that carry messages and waiter ids.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Transactions;
using Flower.Client;
using Flower.Directory.Util;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Data;

namespace Flower.SqlServer.QueueService
{
    /// <summary>
    /// Holds no per-call state, so the same instance serves every method: each call builds its own
    /// connection and command and disposes them before returning.
    /// </summary>
    public class QueueService : IQueueService
    {
        /// <summary>
        /// Prepended to the recipient to form the lock resource name; for example, recipient
        /// "orders" gives "QUEUE_orders", so Enqueue and Dequeue use the same name for the same
        /// recipient.
        /// </summary>
        private const string ResourcePrefix = "QUEUE_";

        private static readonly Log Log = LogManager.CreateLog(typeof (QueueService).Name);

        private readonly IFlowerClient _flowerClient;
        private readonly string _connectionString;

        /// <summary>
        /// Looks the connection string name up in the application configuration, so a missing entry
        /// throws InvalidOperationException at construction rather than on the first queue call.
        /// </summary>
        public QueueService(IFlowerClient flowerClient, string connectionStringName)
        {
            _flowerClient = flowerClient;
            
            var connection = ConfigurationManager.ConnectionStrings[connectionStringName];
            if (connection == null)
                throw new InvalidOperationException(
                    string.Format("Connection string '{0}' is not found.", connectionStringName));

            _connectionString = connection.ConnectionString;
        }

        /// <summary>
        /// Rejects a null recipient, a null message, or a message whose Data is null, and returns
        /// an id created here rather than by the database.
        /// </summary>
        public Guid Enqueue(string recipient, Blob message)
        {
            if (recipient == null)
                throw new ArgumentNullException("recipient");

            if (message == null || message.Data == null)
                throw new ArgumentNullException("message");

            // The lock request comes before the database work, and any exception handed to the
            // failure callback is logged through Log.Error with the text "Lock failure.".
            DemandLock.Acquire(ResourcePrefix + recipient, null, null, ex => Log.Error("Lock failure.", ex));

            // Because the id is generated on the client and passed as @Id, the caller gets it even
            // though the procedure's string result is used for something else.
            var messageId = Guid.NewGuid();

            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    // The procedure's string result is read as the process id of a waiter for this
                    // recipient; null means no process was waiting.
                    var waiterId = command
                        .SetText("dbo.Enqueue")
                        .AddParameter("@Id", messageId)
                        .AddParameter("@Recipient", recipient)
                        .AddParameter("@Data", message.Data)
                        .AddParameter("@DataFormat", (int)message.Format)
                        .ExecuteString();

                    // Sets the waiting process to Pending, the counterpart of Dequeue, which sets
                    // a process to Waiting when it finds nothing.
                    if (waiterId != null)
                    {
                        _flowerClient.CreateScript()
                            .SetText("@ChangeProcessStatus")
                            .AddParameter("pid", waiterId)
                            .AddParameter("status", "Pending")
                            .Execute();
                    }
                }
            }

            return messageId;
        }

        /// <summary>
        /// The waiterId is the process id of the caller; it goes to the procedure and, on an empty
        /// queue, to the status script.
        /// </summary>
        public Blob Dequeue(string recipient, string waiterId)
        {
            if (recipient == null)
                throw new ArgumentNullException("recipient");

            if (waiterId == null)
                throw new ArgumentNullException("waiterId");

            DemandLock.Acquire(ResourcePrefix + recipient, null, null, ex => Log.Error("Lock failure.", ex));

            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    // ExecuteSingleRow maps one result row into a Blob, and a null result is
                    // treated as "no message available".
                    var blob = command
                        .SetText("dbo.Dequeue")
                        .AddParameter("@Recipient", recipient)
                        .AddParameter("@WaiterId", waiterId)
                        .ExecuteSingleRow(reader => new Blob
                            {
                                Data = (byte[])reader["Data"],
                                Format = (BlobFormat)(int)reader["DataFormat"]
                            });

                    // On an empty queue the caller is marked Waiting; a later Enqueue that gets
                    // this id back from dbo.Enqueue switches it to Pending.
                    if (blob == null)
                    {
                        _flowerClient
                            .CreateScript()
                            .SetText("@ChangeProcessStatus")
                            .AddParameter("pid", waiterId)
                            .AddParameter("status", "Waiting")
                            .Execute();
                    }

                    // Returns null when the queue was empty, so callers must check before using
                    // the blob.
                    return blob;
                }
            }
        }

        /// <summary>
        /// Pages through recipient names, passing start and limit unchanged to dbo.GetRecipients,
        /// with no range checks here.
        /// </summary>
        public IList<string> GetRecipients(long start, long limit)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection
                    .Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    return command
                        .SetText("dbo.GetRecipients")
                        .AddParameter("@Start", start)
                        .AddParameter("@Limit", limit)
                        .ExecuteReader(reader => (string)reader["Recipient"])
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Shared row mapper for the message queries and export: DataFormat is stored as an int and
        /// cast back to BlobFormat, and a DBNull in any column fails the cast with
        /// InvalidCastException.
        /// </summary>
        private static QueueServiceMessage MapQueueServiceMessage(SqlDataReader reader)
        {
            return new QueueServiceMessage
            {
                Id = (Guid)reader["Id"],
                Data = new Blob
                {
                    Data = (byte[])reader["Data"],
                    Format = (BlobFormat)(int)reader["DataFormat"]
                },
                PutOn = (DateTime)reader["PutOn"],
                Recipient = (string)reader["Recipient"]
            };
        }

        public IList<QueueServiceMessage> GetMessagesById(IList<Guid> ids)
        {
            if (ids == null)
                throw new ArgumentNullException("ids");
            
            using (var connection = new SqlConnection(_connectionString))
            {
                connection
                    .Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    return command
                        .SetText("dbo.GetMessagesById")
                        .AddParameter("@Ids", ids)
                        .ExecuteReader(MapQueueServiceMessage)
                        .ToList();
                }
            }
        }

        /// <summary>
        /// A null recipient list is replaced by an empty one before it is sent; start and end stay
        /// nullable and reach the procedure as given.
        /// </summary>
        public IList<QueueServiceMessage> GetMessagesByRecipient(IList<string> recipients, DateTime? start, DateTime? end)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    return command
                        .SetText("dbo.GetMessagesByRecipient")
                        .AddParameter("@Recipients", recipients ?? new List<string>())
                        .AddParameter("@Start", start)
                        .AddParameter("@End", end)
                        .ExecuteReader(MapQueueServiceMessage)
                        .ToList();
                }
            }
        }

        /// <summary>
        /// Builds one Recipient per name that has messages or waiters, using two queries on a
        /// single connection and grouping the results in memory.
        /// </summary>
        public IList<Recipient> ExportRecipients(IList<string> recipients)
        {
            if (recipients == null)
                throw new ArgumentNullException("recipients");

            // Export messages as a simple list.
            var messages = new List<QueueServiceMessage>();

            // Export the waiters info.
            var waiters = new Dictionary<string, List<string>>();

            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    // Reuses the message query with both date bounds null, so the export is not
                    // limited by PutOn.
                    messages.AddRange(command
                        .SetText("dbo.GetMessagesByRecipient")
                        .AddParameter("@Recipients", recipients)
                        .AddParameter("@Start", (DateTime?)null)
                        .AddParameter("@End", (DateTime?)null)
                        .ExecuteReader(MapQueueServiceMessage));
                }

                // A second command on the same open connection, run after the first has been
                // disposed, reads the waiters.
                using (var command = new SqlCommandBuilder(connection))
                {
                    command
                        .SetText("dbo.GetWaitersByRecipient")
                        .AddParameter("@Recipients", recipients)
                        .ExecuteReaderWithAction(reader =>
                            {
                                var waiter = (string)reader["WaiterId"];
                                var recipient = (string)reader["Recipient"];

                                List<string> waiterList;
                                // Groups waiter ids by recipient, creating each list the first
                                // time that recipient appears.
                                if (!waiters.TryGetValue(recipient, out waiterList))
                                {
                                    waiterList = new List<string>();
                                    waiters.Add(recipient, waiterList);
                                }

                                waiterList.Add(waiter);
                            });
                }
            }

            // Each message group takes its recipient's waiter list and removes that entry, so the
            // dictionary is left with only recipients that have waiters and no messages. For
            // example, messages for A and B with waiters for A and C give A with both, and B with
            // an empty waiter list.
            var result = new List<Recipient>(
                messages
                    .GroupBy(msg => msg.Recipient)
                    .Select(msgGroup =>
                        {
                            List<string> waiterList;
                            if (waiters.TryGetValue(msgGroup.Key, out waiterList))
                                waiters.Remove(msgGroup.Key);
                            else
                                waiterList = new List<string>();

                            return new Recipient
                                {
                                    Id = msgGroup.Key,
                                    Messages = msgGroup.ToList(),
                                    Waiters = waiterList
                                };
                        }));

            // Adds the remaining recipients, such as C in the example, with an empty message list.
            result.AddRange(
                waiters
                    .Select(kv => new Recipient
                        {
                            Id = kv.Key,
                            Messages = new List<QueueServiceMessage>(),
                            Waiters = kv.Value
                        }));

            return result;
        }

        /// <summary>
        /// Flattens every recipient's messages and waiters into two table-valued parameters, of
        /// types TMessageRow and TWaiterRow, and sends them in one procedure call. Each Recipient's
        /// Messages and Waiters must be non-null, because SelectMany enumerates both. Message rows
        /// take their recipient from msg.Recipient, while waiter rows take it from the owning
        /// Recipient's Id.
        /// </summary>
        public void ImportRecipients(IList<Recipient> recipients)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    command
                        .SetText("dbo.ImportRecipients")
                        .AddParameter("@Messages",
                            bld => bld.Column<Guid>("Id")
                                .Column<string>("Recipient")
                                .Column<byte[]>("Data")
                                .Column<int>("DataFormat")
                                .Column<DateTime>("PutOn")
                                .Rows(recipients.SelectMany(rcp => rcp.Messages),
                                    msg => msg.Id,
                                    msg => msg.Recipient,
                                    msg => msg.Data.Data,
                                    msg => msg.Data.Format,
                                    msg => msg.PutOn), "TMessageRow")
                        .AddParameter("@Waiters",
                            bld => bld.Column<string>("Recipient")
                                .Column<string>("WaiterId")
                                .Rows(recipients.SelectMany(
                                    rcp => rcp.Waiters.Select(w => new {Recipient = rcp.Id, WaiterId = w})),
                                    waiter => waiter.Recipient,
                                    waiter => waiter.WaiterId), "TWaiterRow")
                        .Execute();
                }
            }
        }

        /// <summary>
        /// Sends the whole id list to dbo.RemoveMessages in a single call, with no null check here.
        /// </summary>
        public void RemoveMessages(IList<Guid> ids)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection
                    .Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    command
                        .SetText("dbo.RemoveMessages")
                        .AddParameter("@Ids", ids)
                        .Execute();
                }
            }
        }

        /// <summary>
        /// Sends the whole recipient list to dbo.RemoveRecipients in a single call, with no null
        /// check here.
        /// </summary>
        public void RemoveRecipients(IList<string> recipients)
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection
                    .Open();

                using (var command = new SqlCommandBuilder(connection))
                {
                    command
                        .SetText("dbo.RemoveRecipients")
                        .AddParameter("@Recipients", recipients)
                        .Execute();
                }
            }
        }
    }
}
