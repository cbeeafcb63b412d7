/*
 * Implements the steps a Processor runs, all sharing processor.State: __ActivityPointer picks the
 * next step, __WaitLinks collects wait back links, and the last __ForEachData entry is the
 * innermost loop frame. Each Do either advances the pointer by one, sets it to a jump Position, or
 * returns an Interruption to the processor. Dequeue, Enqueue, JoinProcess and Lock share one
 * pattern: on success they jump to Position; on failure they either return Waiting when Interrupt
 * is set, or record any wait links and advance to the next step. EraseWaitBackLinks later removes
 * recorded links through a script, and WaitUntil suspends instead. ForEach pages messages into the
 * loop frame and stores the current MessageId, which RemoveCurrent and UpdateCurrent then act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flower.Services.Data;
using Flower.Workflow;
using SortOrder = Flower.Workflow.SortOrder;

namespace Flower.Processing.Activities
{
    /// <summary>
    /// Unconditional jump that stores Position as the new __ActivityPointer instead of advancing;
    /// every step here that needs a jump target derives from it.
    /// </summary>
    public class Jump : Activity
    {
        internal Jump()
        {
        }

        internal int Position { get; set; }

        public override bool IsBlocking
        {
            get { return false; }
        }

        public override Interruption Do(Processor processor)
        {
            processor.State.__ActivityPointer = Position;
            return null;
        }
    }

    /// <summary>
    /// Adds the two settings the waiting steps share. In Dequeue, Enqueue and JoinProcess,
    /// Interrupt chooses between returning Waiting while the condition is unmet and recording wait
    /// links and advancing. WaitingFinished, when set, runs only on the success path, just before
    /// the jump to Position.
    /// </summary>
    public abstract class WaitBase : Jump
    {
        internal WaitBase()
        {
        }

        internal bool Interrupt { get; set; }

        internal Action<IContext> WaitingFinished { get; set; }
    }

    /// <summary>
    /// Takes one TMsg message from a queue or subset chosen by Subset. On success it deserializes
    /// the blob, hands it to Message, runs WaitingFinished and jumps to Position. With nothing to
    /// take it returns Waiting when Interrupt is set; otherwise it records a GetWaiters link for
    /// set targets and advances.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class Dequeue<TMsg> : WaitBase
    {
        internal Dequeue()
        {
        }

        /// <summary>
        /// Optional; a null delegate and a null result both select this processor's own queue in
        /// ResolvePath.
        /// </summary>
        internal Func<IContext, string> Subset { get; set; }

        internal Action<IContext, TMsg> Message { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        /// <summary>
        /// Picks the target in four ordered cases. A null path uses this processor's queue service.
        /// A value IsId accepts uses that process's queue, with the recipient shaped the same way.
        /// A path starting with "/Services" is split by CutPathTailSegment into a service path and
        /// a recipient. Anything else is a local subset, made global from the pid and read through
        /// the set script.
        /// </summary>
        private static IDequeue ResolvePath(Processor processor, string path)
        {
            if (path == null)
            {
                // The recipient joins the pid and TMsg's full type name, so each message type gets
                // its own recipient under the same process.
                string svcPath = "/Processors/" + processor.ProcessorName + "/queue";
                var svc = processor.Client.GetService<Services.IQueueService>(svcPath);
                return new QueueDequeue(processor, svc, processor.Pid + "/" + typeof(TMsg).FullName, processor.Pid);
            }

            if (Directory.Util.DirectoryUtil.IsId(path))
            {
                var svc = processor.Client.GetProcessQueue(path);
                return new QueueDequeue(processor, svc, path + "/" + typeof(TMsg).FullName, path);
            }

            string servicePath, recipient;
            if (path.StartsWith("/Services"))
            {
                Directory.Util.DirectoryUtil.CutPathTailSegment(path, out servicePath, out recipient);

                var svc = processor.Client.GetService<Services.IQueueService>(servicePath);
                return new QueueDequeue(processor, svc, recipient, servicePath);
            }

            string subsetPath = Directory.Util.DirectoryUtil.LocalSubsetToGlobal(processor.Pid, path);
            return new SetDequeue(processor, subsetPath);
        }

        public override Interruption Do(Processor processor)
        {
            // The same path value is reused on the failure branch to build the back link.
            string path = (Subset != null ? Subset(processor) : null);
            IDequeue dq = ResolvePath(processor, path);

            var blob = dq.Dequeue();
            // A null blob counts as nothing available, whichever target produced it.
            if (blob == null)
            {
                // With Interrupt set the pointer is left unchanged and the Waiting instance goes
                // back to the processor.
                if (Interrupt)
                {
                    return Interruptions.Waiting.Instance;
                }

                // Only set targets register a back link, built as "<global
                // subset>/GetWaiters/<pid>"; queue targets just advance. Links pile up in
                // __WaitLinks until EraseWaitBackLinks runs.
                if (dq is SetDequeue)
                {
                    processor.State.__WaitLinks.Add((Directory.Util.DirectoryUtil
                        .LocalSubsetToGlobal(processor.Pid, path) +
                                                      "/GetWaiters/" +
                                                      processor.Pid));
                }

                // The failure path continues at the next activity; success jumps to Position
                // instead.
                processor.State.__ActivityPointer += 1;

                return null;
            }

            if (Message != null)
            {
                Message(processor, blob == null ? default(TMsg) : Directory.Util.BlobUtil.To<TMsg>(blob));
            }

            if (WaitingFinished != null)
            {
                WaitingFinished(processor);
            }

            processor.State.__ActivityPointer = Position;

            return null;
        }

        #region Nested type: SetDequeue

        /// <summary>
        /// Dequeues from a directory subset through ScriptHelper.Dequeue with the processor pid,
        /// and returns the message's Data blob, or null when no message came back.
        /// </summary>
        private class SetDequeue : IDequeue
        {
            private readonly Processor _processor;
            private readonly string _subset;

            public SetDequeue(Processor processor, string subset)
            {
                _processor = processor;
                _subset = subset;
            }

            #region IDequeue Members

            public Blob Dequeue()
            {
                _processor.Log.Trace(() => string.Format("Executing __dequeueMessage({0}, {1}).", _subset,
                                                         _processor.Pid));

                Message msg = Client.ScriptHelper.Dequeue(_processor.Client, _subset, _processor.Pid);
                if (msg == null)
                {
                    return null;
                }

                return msg.Data;
            }

            #endregion
        }

        #endregion

        #region Nested type: QueueDequeue

        /// <summary>
        /// Dequeues for a fixed recipient from a queue service, passing the processor pid;
        /// _servicePath appears only in the trace text.
        /// </summary>
        private class QueueDequeue : IDequeue
        {
            private readonly Processor _processor;

            private readonly Services.IQueueService _queue;

            private readonly string _recipient;

            private readonly string _servicePath;

            public QueueDequeue(Processor processor, Services.IQueueService queue, string recipient,
                                       string servicePath)
            {
                _processor = processor;
                _queue = queue;
                _recipient = recipient;
                _servicePath = servicePath;
            }

            #region IDequeue Members

            public Blob Dequeue()
            {
                _processor.Log.Trace(
                    () =>
                    string.Format("Executing IQueueService.Dequeue({0}) at {1}.", _recipient, _servicePath));

                return _queue.Dequeue(_recipient, _processor.Pid);
            }

            #endregion
        }

        #endregion

        #region Nested type: IDequeue

        /// <summary>
        /// Lets Do treat set and queue targets alike; Do's type test is what separates them for
        /// wait links.
        /// </summary>
        private interface IDequeue
        {
            Blob Dequeue();
        }

        #endregion
    }

    /// <summary>
    /// Just advances the pointer; Do never reads DeclaredVars.
    /// </summary>
    public class End : Activity
    {
        internal End()
        {
        }

        internal List<int> DeclaredVars { get; set; }

        public override bool IsBlocking
        {
            get { return false; }
        }

        public override Interruption Do(Processor processor)
        {
            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    [Retry]
    [SaveAfter]
    [Transactional]
    public class EraseWaitBackLinks : Activity
    {
        private const string REMOVE_ALL = "@RemoveAll";

        internal EraseWaitBackLinks()
        {
        }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            processor.Log.Trace(() => string.Format("Executing __removeAll([{0}]).",
                                                    string.Join(",", processor.State.__WaitLinks)));

            processor.Client.CreateScript()
                .SetText(REMOVE_ALL)
                .AddParameter("items", processor.State.__WaitLinks)
                .Execute();

            // Cleared only after Execute returns, so if the script throws, the links stay in
            // state.
            processor.State.__WaitLinks.Clear();

            processor.State.__ActivityPointer += 1;

            return null;
        }
    }

    /// <summary>
    /// Runs Action synchronously against the processor and advances. ExecuteAndSave reuses this Do
    /// but reports IsBlocking true and carries the Retry, SaveAfter and Transactional attributes.
    /// </summary>
    public class Execute : Activity
    {
        internal Execute()
        {
        }

        internal Action<IContext> Action { get; set; }

        public override bool IsBlocking
        {
            get { return false; }
        }

        public override Interruption Do(Processor processor)
        {
            Action(processor);

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    [Retry]
    [SaveAfter]
    [Transactional]
    public class ExecuteAndSave : Execute
    {
        internal ExecuteAndSave()
        {
        }

        public override bool IsBlocking
        {
            get { return true; }
        }
    }

    /// <summary>
    /// Runs an asynchronous action over two calls to Do. The first call starts the task, attaches a
    /// continuation that stores any failure, and returns the continuation inside an Async
    /// interruption. The second call rethrows the stored failure or advances. The running task
    /// lives in fields of the activity object, not in processor.State.
    /// </summary>
    public class ExecuteAsync : Activity
    {
        internal Func<IContext, System.Threading.Tasks.Task> Action { get; set; }

        private System.Threading.Tasks.Task _runningTask;
        private Exception _runningTaskException;

        public override bool IsBlocking
        {
            get { return false; }
        }

        public override Interruption Do(Processor processor)
        {
            if (_runningTask == null)
            {
                _runningTaskException = null;
                // ContinueWith runs whether the action fails or succeeds; t.Exception is null on
                // success, so the stored failure stays null. The Async interruption carries the
                // continuation, which completes only after the failure field is set.
                _runningTask = Action(processor).ContinueWith(t => _runningTaskException = t.Exception);
                return new Interruptions.Async {Task = _runningTask};
            }

            // Second call: clears the task, so the step starts the action again when it runs
            // next, and rethrows the task's failure here so normal exception handling applies.
            _runningTask = null;
            // The rethrown object is the task's AggregateException, which wraps the action's own
            // exception.
            if (_runningTaskException != null)
                throw _runningTaskException;

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    /// <summary>
    /// Walks a subset's messages, one per call, paging them into the innermost loop frame. Each
    /// call passes the next message's name and data to Item, stores its id in MessageId and
    /// advances into the loop body. When a fetch returns nothing, it jumps to Position, or returns
    /// Waiting when Wait is true and the retry also comes back empty.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class ForEach<T> : Jump
    {
        private const string GET_MESSAGES_SCRIPT = "@GetMessages";

        internal ForEach()
        {
        }

        internal Func<IContext, string> Subset { get; set; }

        internal Func<IContext, int> BatchSize { get; set; }

        internal Func<IContext, MessageProperty> OrderBy { get; set; }

        internal Func<IContext, SortOrder> Order { get; set; }

        internal Func<IContext, bool> Wait { get; set; }

        internal Action<string, T> Item { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        private static IEnumerable<Workflow.Process.ForEachData.MessageInfo> GetMessages(Processor processor,
                                                                                         string subset,
                                                                                         int property, int order,
                                                                                         long offset, long limit,
                                                                                         string pid)
        {
            processor.Log.Trace(
                () =>
                string.Format("Executing __getMessages({0}, {1}, {2}, {3}, {4}, {5}).", subset, property,
                              order, offset, limit, pid));

            var script = processor.Client.CreateScript()
                .SetText(GET_MESSAGES_SCRIPT)
                .AddParameter("subset", subset)
                .AddParameter("property", property)
                .AddParameter("order", order)
                .AddParameter("offset", offset)
                .AddParameter("limit", limit);

            // Do passes a pid only on the waiting retry, where it is processor.Pid.
            if (pid != null)
            {
                script.AddParameter("pid", pid);
            }

            IList<DirectoryEntry> messages =
                script.Execute()
                    .Get<IList<DirectoryEntry>>("messages");

            if (messages == null)
            {
                return new List<Workflow.Process.ForEachData.MessageInfo>();
            }

            return messages.Select(ent =>
                {
                    var msg = (Message)ent;
                    return new Workflow.Process.ForEachData.MessageInfo
                        {
                            Id = msg.Id, 
                            Name = msg.Name, 
                            Data = msg.Data != null ? msg.Data.Data : null, 
                            DataFormat = (int)(msg.Data != null ? msg.Data.Format : BlobFormat.BinXml)
                        };
                })
                .ToList();
        }

        public override Interruption Do(Processor processor)
        {
            // The innermost frame is the last element of __ForEachData, the same one RemoveCurrent
            // and UpdateCurrent use; an empty list makes the index -1 and throws.
            var forEachData = processor.State.__ForEachData[processor.State.__ForEachData.Count - 1];

            // Index equal to Batch.Count means the batch is used up, an empty batch included, so
            // the next page is fetched.
            if (forEachData.Index == forEachData.Batch.Count)
            {
                string path = Subset(processor);
                if (path == null)
                {
                    throw new System.ArgumentException("Subset is not specified.");
                }
                path = Directory.Util.DirectoryUtil.LocalSubsetToGlobal(processor.Pid, path);

                // Removals made by RemoveCurrent pull the offset back by their count before it is
                // reset. Example: Offset 10 after a page of 10 with 3 removals fetches from offset
                // 7, with limit argument 7 + BatchSize.
                forEachData.Offset -= forEachData.RemovalsCount;
                forEachData.RemovalsCount = 0;
                forEachData.Index = 0;
                forEachData.Batch.Clear();
                // Subset, OrderBy, Order and BatchSize are re-evaluated on every page fetch.
                forEachData.Batch.AddRange(GetMessages(processor, path, (int)OrderBy(processor), (int)Order(processor), forEachData.Offset,
                                                       forEachData.Offset + BatchSize(processor), null));

                // An empty page ends the loop unless Wait returns true.
                if (forEachData.Batch.Count == 0)
                {
                    if (Wait(processor))
                    {
                        // The retry differs from the first fetch only by passing processor.Pid.
                        forEachData.Batch.AddRange(GetMessages(processor, path, (int)OrderBy(processor), (int)Order(processor),
                                                               forEachData.Offset,
                                                               forEachData.Offset + BatchSize(processor),
                                                               processor.Pid));
                        if (forEachData.Batch.Count == 0)
                        {
                            // Returning Waiting leaves the pointer, Index and the empty Batch as
                            // they are. Offset was already adjusted and RemovalsCount zeroed, so
                            // the next call fetches the same page without subtracting the removals
                            // twice.
                            return Interruptions.Waiting.Instance;
                        }
                    }
                    else
                    {
                        // Without Wait, an empty page exits the loop by jumping to Position.
                        processor.State.__ActivityPointer = Position;
                        return null;
                    }
                }

                // Offset moves past the page just loaded; for example, 7 plus 4 items gives 11.
                forEachData.Offset += forEachData.Batch.Count;
            }

            Workflow.Process.ForEachData.MessageInfo info = forEachData.Batch[forEachData.Index];
            forEachData.Index += 1;

            // A message without data reaches Item as default(T); otherwise its bytes and format
            // code are rebuilt into a Blob and deserialized to T.
            if (info.Data != null)
            {
                var blob = new Blob { Data = info.Data, Format = (BlobFormat)info.DataFormat };
                var data = Directory.Util.BlobUtil.To<T>(blob);
                Item(info.Name, data);
            }
            else
            {
                Item(info.Name, default(T));
            }

            // Recorded so RemoveCurrent and UpdateCurrent act on the message just delivered.
            forEachData.MessageId = info.Id;

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    /// <summary>
    /// Jumps to Position like Jump, then returns the configured Interruption, which may be null.
    /// </summary>
    public class InterruptJump : Jump
    {
        internal Interruption Interruption { get; set; }

        public override Interruption Do(Processor processor)
        {
            base.Do(processor);
            return Interruption;
        }
    }

    /// <summary>
    /// Calls Call with a service. When ServicePath is set, the service is resolved by that path
    /// through processor.ServicesProvider; otherwise the preset Service is used. The flags fixed at
    /// construction are exposed through IExecutionFlagsHolder.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class Invoke<TSvc> : Activity, IExecutionFlagsHolder
    {
        private readonly ExecutionFlags _executionFlags;

        internal Invoke(ExecutionFlags executionFlags)
        {
            _executionFlags = executionFlags;
        }

        internal Func<IContext, string> ServicePath { get; set; }

        internal Action<IContext, TSvc> Call { get; set; }

        internal TSvc Service { get; set; }

        public ExecutionFlags ExecutionFlags
        {
            get { return _executionFlags; }
        }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            this.Call(processor, ServicePath != null ? processor.ServicesProvider.GetService<TSvc>(this.ServicePath(processor)) : this.Service);

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    /// <summary>
    /// Advances to the next step when Condition is true and jumps to Position when it is false.
    /// </summary>
    public class ConditionalJump : Jump
    {
        internal ConditionalJump()
        {
        }

        internal Func<IContext, bool> Condition { get; set; }

        public override Interruption Do(Processor processor)
        {
            if (!Condition(processor))
            {
                processor.State.__ActivityPointer = Position;
            }
            else
            {
                processor.State.__ActivityPointer += 1;
            }

            return null;
        }
    }

    /// <summary>
    /// Locks a set of resources for Owner through ScriptHelper.Lock, with each resource path made
    /// global from the pid. With failures it returns Waiting when Interrupt is set. Otherwise
    /// Result receives the failures, one "&lt;resource&gt;/PutWaiters/&lt;pid&gt;" link per failure
    /// is recorded, and the pointer advances. With no failures, Result gets the empty array and the
    /// step jumps to Position.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class Lock : Jump
    {
        internal Lock()
        {
        }

        internal bool Interrupt { get; set; }

        internal Func<IContext, IEnumerable<string>> Resources { get; set; }

        internal Func<IContext, string> Owner { get; set; }

        internal Func<IContext, bool> Wait { get; set; }

        internal Action<IContext, LockFailure[]> Result { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            // Both delegates run before either check: null resources, or a null or empty owner,
            // throw ArgumentException.
            IEnumerable<string> resources = Resources(processor);
            string owner = Owner(processor);
            if (resources == null)
            {
                throw new ArgumentException("Resources are not specified.");
            }
            if (string.IsNullOrEmpty(owner))
            {
                throw new ArgumentException("Owner is not specified.");
            }

            // Wait decides whether this pid is passed as waiter or null is passed.
            LockFailure[] failures = Client.ScriptHelper.Lock(processor.Client,
                                                         resources.Select(
                                                             res => Directory.Util.DirectoryUtil.LocalSubsetToGlobal(
                                                                 processor.Pid, res)),
                                                         owner,
                                                         Wait(processor) ? processor.Pid : null);
            if (failures.Length > 0)
            {
                if (Interrupt)
                {
                    return Interruptions.Waiting.Instance;
                }

                if (Result != null)
                {
                    Result(processor, failures);
                }

                processor.State.__WaitLinks.AddRange(failures.Select(f => f.Resource + "/PutWaiters/" + processor.Pid));

                processor.State.__ActivityPointer += 1;
                return null;
            }

            if (Result != null)
            {
                Result(processor, failures);
            }

            processor.State.__ActivityPointer = Position;
            return null;
        }
    }

    /// <summary>
    /// Builds a Message from MessageName and Message, serialized in the format Format returns, and
    /// puts it on a target chosen by the same four-case path rules as Dequeue. On success it runs
    /// WaitingFinished and jumps to Position. On refusal it returns Waiting when Interrupt is set,
    /// or records a PutWaiters link for set targets and advances.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class Enqueue<TMsg> : WaitBase
    {
        internal Enqueue()
        {
        }

        internal Func<IContext, string> Subset { get; set; }

        internal Func<IContext, string> MessageName { get; set; }

        internal Func<IContext, TMsg> Message { get; set; }

        internal Func<IContext, MessageFormat> Format { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        private static IEnqueue ResolvePath(Processor processor, string path)
        {
            if (path == null)
            {
                string svcPath = "/Processors/" + processor.ProcessorName + "/queue";
                var svc = processor.Client.GetService<Services.IQueueService>(svcPath);
                return new QueueEnqueue(processor, svc, processor.Pid + "/" + typeof(TMsg).FullName, processor.Pid);
            }

            if (Directory.Util.DirectoryUtil.IsId(path))
            {
                var svc = processor.Client.GetProcessQueue(path);
                return new QueueEnqueue(processor, svc, path + "/" + typeof(TMsg).FullName, path);
            }

            string servicePath, recipient;
            if (path.StartsWith("/Services"))
            {
                Directory.Util.DirectoryUtil.CutPathTailSegment(path, out servicePath, out recipient);

                var svc = processor.Client.GetService<Services.IQueueService>(servicePath);
                return new QueueEnqueue(processor, svc, recipient, servicePath);
            }

            string subsetPath = Directory.Util.DirectoryUtil.LocalSubsetToGlobal(processor.Pid, path);
            return new SetEnqueue(processor, subsetPath);
        }

        public override Interruption Do(Processor processor)
        {
            string path = (Subset != null ? Subset(processor) : null);
            IEnqueue target = ResolvePath(processor, path);

            TMsg msg = Message(processor);
            // A null message gets null Data and Format is not called. MessageName is optional and
            // yields a null name when absent.
            var m = new Message
                {
                    Name = (MessageName != null ? MessageName(processor) : null),
                    Data =
                        msg == null
                            ? null
                            : Directory.Util.BlobUtil.ToBlob(msg, Convert(Format(processor)))
                };

            // QueueEnqueue always returns true, so only SetEnqueue can reach this branch.
            if (!target.Enqueue(m))
            {
                if (Interrupt)
                {
                    return Interruptions.Waiting.Instance;
                }

                if (target is SetEnqueue)
                {
                    processor.State.__WaitLinks.Add((Directory.Util.DirectoryUtil
                        .LocalSubsetToGlobal(processor.Pid, path) +
                                                      "/PutWaiters/" +
                                                      processor.Pid));
                }

                processor.State.__ActivityPointer += 1;

                return null;
            }


            if (WaitingFinished != null)
            {
                WaitingFinished(processor);
            }

            processor.State.__ActivityPointer = Position;
            return null;
        }

        #region Nested type: SetEnqueue

        /// <summary>
        /// Adds the message through ScriptHelper.Enqueue with the processor pid; the returned bool
        /// tells Do whether the message was accepted.
        /// </summary>
        private class SetEnqueue : IEnqueue
        {
            private readonly Processor _processor;
            private readonly string _subset;

            public SetEnqueue(Processor processor, string subset)
            {
                _processor = processor;
                _subset = subset;
            }

            #region IEnqueue Members

            public bool Enqueue(Message message)
            {
                _processor.Log.Trace(() => string.Format("Executing __enqueueMessage({0}, <msg>, {1}).",
                                                         _subset, _processor.Pid));

                return Client.ScriptHelper.Enqueue(_processor.Client, _subset, message, _processor.Pid);
            }

            #endregion
        }

        #endregion

        #region Nested type: QueueEnqueue

        /// <summary>
        /// Sends only message.Data for the fixed recipient; the message name is not passed to the
        /// queue service.
        /// </summary>
        private class QueueEnqueue : IEnqueue
        {
            private readonly Processor _processor;

            private readonly Services.IQueueService _queue;

            private readonly string _recipient;

            private readonly string _servicePath;

            public QueueEnqueue(Processor processor, Services.IQueueService queue, string recipient,
                                       string servicePath)
            {
                _processor = processor;
                _queue = queue;
                _recipient = recipient;
                _servicePath = servicePath;
            }

            #region IEnqueue Members

            public bool Enqueue(Message message)
            {
                _processor.Log.Trace(
                    () =>
                    string.Format("Executing IQueueService.Enqueue({0}, <msg>) at {1}.", _recipient, _servicePath));

                _queue.Enqueue(_recipient, message.Data);
                return true;
            }

            #endregion
        }

        #endregion

        #region Nested type: IEnqueue

        private interface IEnqueue
        {
            bool Enqueue(Message message);
        }

        #endregion
    }

    /// <summary>
    /// Deletes the message ForEach last delivered from the innermost frame and counts the removal,
    /// so ForEach's next page fetch starts that many positions earlier.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class RemoveCurrent : Activity
    {
        internal RemoveCurrent()
        {
        }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            var forEachData = processor.State.__ForEachData[processor.State.__ForEachData.Count - 1];
            processor.Client.RemoveMessage(forEachData.MessageId);
            forEachData.RemovalsCount += 1;

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    /// <summary>
    /// Starts the workflow at WorkflowPath with Arg, passing the processor log's inner Log, then
    /// hands the new pid and result to Result and advances. processor.Log must be a
    /// Client.WorkflowLogAdapter, or the cast throws InvalidCastException.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class StartProcess<TIn, TOut> : Activity
    {
        internal StartProcess()
        {
        }

        internal Func<IContext, string> WorkflowPath { get; set; }

        internal Func<IContext, TIn> Arg { get; set; }

        internal Action<IContext, string, TOut> Result { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            string workflowPath = WorkflowPath(processor);
            ProcessStartResult<TOut> result = processor.Client.StartProcess<TIn, TOut>(workflowPath, Arg(processor),
                                                                                       ((Client.WorkflowLogAdapter)processor.Log).Log);

            Result(processor, result.Pid, result.Result);

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    /// <summary>
    /// Releases the resources for Owner through ScriptHelper.Unlock, after the same validation and
    /// local-to-global path mapping as Lock, then advances.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class Unlock : Activity
    {
        internal Unlock()
        {
        }

        internal Func<IContext, IEnumerable<string>> Resources { get; set; }

        internal Func<IContext, string> Owner { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            IEnumerable<string> resources = Resources(processor);
            string owner = Owner(processor);
            if (resources == null)
            {
                throw new ArgumentException("Resources are not specified.");
            }
            if (string.IsNullOrEmpty(owner))
            {
                throw new ArgumentException("Owner is not specified.");
            }

            Client.ScriptHelper.Unlock(processor.Client,
                                       resources.Select(
                                             res =>
                                             Directory.Util.DirectoryUtil.LocalSubsetToGlobal(processor.Pid, res)),
                                       owner);

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    /// <summary>
    /// Overwrites the message ForEach last delivered by saving a Message with the innermost frame's
    /// MessageId to the global form of Subset.
    /// </summary>
    [Retry]
    [SaveAfter]
    [Transactional]
    public class UpdateCurrent<T> : Activity
    {
        internal UpdateCurrent()
        {
        }

        internal Func<IContext, string> Subset { get; set; }

        internal Func<IContext, string> MessageName { get; set; }

        internal Func<IContext, MessageFormat> Format { get; set; }

        internal Func<IContext, T> Message { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            var forEachData = processor.State.__ForEachData[processor.State.__ForEachData.Count - 1];

            T msg = Message(processor);
            // MessageName must be set here, since it is called without a check. A null name falls
            // back to the message id, and null content gives null Data.
            var m = new Message
            {
                Id = forEachData.MessageId,
                Name = MessageName(processor) ?? forEachData.MessageId,
                Data = msg == null ? null : Directory.Util.BlobUtil.ToBlob(msg, Convert(Format(processor)))
            };

            processor.Client.Directory.Save(Directory.Util.DirectoryUtil.LocalSubsetToGlobal(processor.Pid, Subset(processor)), m);

            processor.State.__ActivityPointer += 1;
            return null;
        }
    }

    [Retry]
    [SaveAfter]
    [Transactional]
    public class WaitUntil : WaitBase
    {
        private const string SUSPEND_SCRIPT = "@Suspend";

        internal WaitUntil()
        {
        }

        internal Func<IContext, DateTime> Moment { get; set; }


        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            DateTime moment = Moment(processor);

            if (moment > DateTime.Now)
            {
                Client.Script.Result res = processor.Client.CreateScript().SetText(SUSPEND_SCRIPT)
                    .AddParameter("pid", processor.Pid)
                    .AddParameter("until", Client.ScriptHelper.GetJsDate(moment))
                    .Execute();

                // The pointer advances only without Interrupt; with it, the pointer stays on this
                // step.
                if (!Interrupt)
                {
                    processor.State.__ActivityPointer += 1;
                }

                return new Interruptions.Suspention { Until = moment, Stop = Interrupt, LinkId = res.Get<string>("linkId") };
            }

            if (WaitingFinished != null)
            {
                WaitingFinished(processor);
            }

            processor.State.__ActivityPointer = Position;
            return null;
        }

    }

    [Retry]
    [SaveAfter]
    [Transactional]
    public class JoinProcess : WaitBase
    {
        private const string WAIT_PROCESS_SCRIPT = "@WaitProcess";

        internal JoinProcess()
        {
        }

        internal Func<IContext, string> Pid { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            string pid = Pid(processor);
            processor.Log.Trace(() => string.Format("Executing __waitProcess({0}, {1}).", pid, processor.Pid));

            Client.Script.Result res = processor.Client.CreateScript()
                .SetText(WAIT_PROCESS_SCRIPT)
                .AddParameter("pid", pid)
                .AddParameter("waiterPid", processor.Pid)
                .Execute();
            bool wait = res.Get<bool>("wait");

            if (wait)
            {
                if (Interrupt)
                {
                    return Interruptions.Waiting.Instance;
                }
                else
                {
                    processor.State.__WaitLinks.Add(res.Get<string>("waitLinkId"));
                    processor.State.__ActivityPointer += 1;
                    return null;
                }
            }

            if (WaitingFinished != null)
            {
                WaitingFinished(processor);
            }

            processor.State.__ActivityPointer = Position;
            return null;
        }
    }
}
