/*
 * Runs fixed built-in scripts for locking, unlocking, enqueuing and dequeuing through a client's
 * Script builder, each method setting one script name as text, adding named parameters and reading
 * named outputs from the Result. Optional pid parameters are added only when not null, so the
 * script sees them as absent rather than null. Also converts between DateTime and milliseconds
 * since 1 January 1970.
 */
using System;
using System.Collections.Generic;
using Flower.Services;
using Flower.Services.Data;
using Flower.Workflow;
using Message = Flower.Services.Data.Message;

namespace Flower.Client
{
    public static class ScriptHelper
    {

        private const String LOCK_SCRIPT = "@Lock";

        private const String UNLOCK_SCRIPT = "@Unlock";

        private const String ENQUEUE_SCRIPT = "@EnqueueMessage";

        private const String ENQUEUE_MULTIPLE_SCRIPT = "@EnqueueMultipleMessages";

        private const String DEQUEUE_SCRIPT = "@DequeueMessage";

        /// <summary>
        /// Subtracts the epoch without regard to DateTimeKind, so local and UTC values are treated
        /// alike; e.g. 2 January 1970 gives 86400000.
        /// </summary>
        public static double GetJsDate(DateTime dateTime)
        {
            return (dateTime - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Inverse of GetJsDate; the result carries DateTimeKind.Unspecified.
        /// </summary>
        public static DateTime FromJsDate(double jsDate)
        {
            return new DateTime(1970, 1, 1) + TimeSpan.FromMilliseconds(jsDate);
        }

        /// <summary>
        /// Обёртка над LOCK_SCRIPT.
        /// </summary>
        public static LockFailure[] Lock(IFlowerClient client, IEnumerable<String> resources, String owner, String pid)
        {
            var script = client.CreateScript()
                .SetText(LOCK_SCRIPT)
                .AddParameter("resources", resources)
                .AddParameter("owner", owner);
            if (pid != null)
                script.AddParameter("pid", pid);
            var res = script.Execute();
            // The script reports held resources and their owners as parallel lists: entry i of
            // owners holds entry i of resources.
            var heldResources = res.Get<IList<String>>("resources");
            var owners = res.Get<IList<String>>("owners");
            // An absent resources output yields an empty array of failures.
            if (heldResources == null)
                return new LockFailure[]{};
            var failures = new LockFailure[heldResources.Count];
            for (int i = 0; i < heldResources.Count; i++)
            {
                failures[i] = new LockFailure
                {
                    Resource = heldResources[i],
                    Owner = owners[i]
                };
            }
            return failures;
        }

        public static void Unlock(IFlowerClient client, IEnumerable<String> resources, String owner)
        {
            // The script's output is not read.
            client.CreateScript()
                .SetText(UNLOCK_SCRIPT)
                .AddParameter("resources", resources)
                .AddParameter("owner", owner)
                .Execute();
        }

        public static bool Enqueue(IFlowerClient client, String subset, Message message, String pid)
        {
            var script = client.CreateScript()
                .SetText(ENQUEUE_SCRIPT)
                .AddParameter("subset", subset)
                .AddParameter("message", message);
            if (pid != null)
                script.AddParameter("pid", pid);
            // Get gives false when the script returns no result value.
            return script.Execute().Get<bool>("result");
        }

        /// <summary>
        /// Кладёт в заданный сабсет несколько сообщений.
        /// </summary>
        public static int EnqueueMultiple(IFlowerClient client, String subset, IList<DirectoryEntry> messages)
        {
            var script = client.CreateScript()
                .SetText(ENQUEUE_MULTIPLE_SCRIPT)
                .AddParameter("subset", subset)
                .AddParameter("messages", messages);
            // Yields 0 when the script returns no result value.
            return script.Execute().Get<int>("result");
        }

        public static Message Dequeue(IFlowerClient client, String subset, String pid)
        {
            var script = client.CreateScript()
                .SetText(DEQUEUE_SCRIPT)
                .AddParameter("subset", subset);
            if (pid != null)
                script.AddParameter("pid", pid);
            // Yields null when the script returns no message output.
            return script.Execute().Get<Message>("message");
        }
    }

}
