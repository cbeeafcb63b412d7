/*
 * Sends batched log entries to the Flower client, one call per process: entries whose source
 * starts with "Process#" are grouped by source suffix, formatted as text lines and posted
 * concurrently, and Flush blocks until every post ends. Other sources are dropped.
 */
namespace Flower.Logging.Directory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Flower.Client;
    using Flower.Logging.Sinks;
    using Flower.Services.Data;

    public class LogSink : BatchedLogSink
    {
        private readonly IFlowerClient _flowerClient;

        public LogSink(IFlowerClient flowerClient, int maxBatchSize)
            : base(maxBatchSize)
        {
            _flowerClient = flowerClient;
        }

        protected override void Flush(IEnumerable<LogEntry> entries)
        {
            // The key keeps the '#', since Substring starts at IndexOf('#'), so "Process#42"
            // groups under "#42".
            var entriesGroupedBySrc = entries
                .Where(e => e.Source.StartsWith("Process#"))
                .GroupBy(e => e.Source.Substring(e.Source.IndexOf('#')));
            var posts = new List<Task>();

            foreach (var entryGroup in entriesGroupedBySrc)
            {
                var pid = entryGroup.Key;
                // Copying to a list fixes the group's entries before the task runs.
                var messages = entryGroup.ToList();

                // Groups post in parallel and in any order; Flush returns once all are posted.
                posts.Add(Task.Factory.StartNew(() =>
                {
                    // Swallowing failures keeps one group's post from faulting Task.WaitAll and
                    // making Flush throw.
                    try
                    {
                        // Each line reads "SEVERITY timestamp: message", with the exception text
                        // on a following line when present.
                        _flowerClient.PutMessages<string>("/Sets/Local/" + pid + "/Log", null,
                            messages.Select(ent => ent.Exception != null 
                                ? string.Format("{0} {1}: {2}\n{3}", ent.Severity.ToString().ToUpper(), ent.Timestamp, ent.Message, ent.Exception) 
                                : string.Format("{0} {1}: {2}", ent.Severity.ToString().ToUpper(), ent.Timestamp, ent.Message)).ToList(),
                            BlobFormat.BinXml);
                    }
                    catch (Exception)
                    {
                        // ignore any exception
                    }
                }));
            }

            Task.WaitAll(posts.ToArray());
        }
    }
}
