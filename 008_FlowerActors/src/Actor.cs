/*
 * Runs one background worker thread that takes messages from a producer-consumer collection and
 * calls each message's Process with the processor given to the constructor. Senders and the worker
 * coordinate through two gates: _canTake opens on every add, and _canAdd closes when a bounded
 * queue fills and reopens after each take. With a processing timeout, a watchdog thread wakes on
 * each processing start and aborts the worker if the finish signal is late; the worker then
 * cancels the abort and goes on. A message throwing ActorSuspendException is kept and retried
 * after Resume. Stop sets the completed flag, releases every wait and joins both threads.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Flower.Actors
{
    public sealed class Actor<TProcessor, TMessage> : IActor<TMessage>, IDisposable
        where TMessage : class, IMessage<TProcessor>
    {
        /// <summary>
        /// Gap between queue-count checks in WaitAllMessages.
        /// </summary>
        private static readonly TimeSpan MessageWaitPollInterval = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Passed as the abort state so the worker can tell watchdog aborts, compared by reference,
        /// from any other abort.
        /// </summary>
        private static readonly object TimeoutSignal = new object();
        /// <summary>
        /// Also used as the lock object for taking, adding and the completed flag.
        /// </summary>
        private readonly IProducerConsumerCollection<TMessage> _queue;
        private readonly int _queueCapacity;
        /// <summary>
        /// Not volatile, but read and written only under lock(_queue).
        /// </summary>
        private bool _isAddingCompleted;
        private readonly Thread _thread;
        private readonly Thread _watchThread;
        private readonly TimeSpan? _processingTimeout;
        private volatile bool _isSuspended;
        private volatile bool _isDisposed;

        public event EventHandler<ActorExceptionEventArgs<TMessage>> Error;

        public IProducerConsumerCollection<TMessage> Queue
        {
            get
            {
                return _queue;
            }
        }

        public Actor(TProcessor processor, IProducerConsumerCollection<TMessage> queue, int queueCapacity = 0, TimeSpan? processingTimeout = null)
        {
            _queue = queue;
            _queueCapacity = queueCapacity;
            _thread = new Thread(Processing) { IsBackground = true };
            // The processor travels as the thread start argument and is cast back in Processing.
            _thread.Start(processor);

            _processingTimeout = processingTimeout;
            if (processingTimeout.HasValue)
            {
                _watchThread = new Thread(Timeout) { IsBackground = true };
                _watchThread.Start();
            }
            else
            {
                _watchThread = null;
            }
        }

        public Actor(TProcessor processor, TimeSpan? processingTimeout = null)
            : this(processor, new ConcurrentQueue<TMessage>(), processingTimeout: processingTimeout)
        {
        }

        /// <summary>
        /// Open at first so senders pass until a bounded queue fills.
        /// </summary>
        private readonly ManualResetEventSlim _canAdd = new ManualResetEventSlim(true);
        /// <summary>
        /// Closed at first, so the worker blocks until the first Send.
        /// </summary>
        private readonly ManualResetEventSlim _canTake = new ManualResetEventSlim(false);

        /// <summary>
        /// Auto-reset, so each processing start wakes the watchdog once.
        /// </summary>
        private readonly AutoResetEvent _processingStarted = new AutoResetEvent(false);
        private readonly ManualResetEvent _processingFinished = new ManualResetEvent(false);
        private readonly ManualResetEvent _stopWatching = new ManualResetEvent(false);

        private void Timeout()
        {
            // When both are signaled, WaitAny returns the lower index, so a pending start is timed
            // before the stop is seen.
            var wh = new WaitHandle[] { _processingStarted, _stopWatching };
            for (; ; )
            {
                switch (WaitHandle.WaitAny(wh))
                {
                    case 0: // start processing
                        // In case of an infinite processing. The finish is checked again under the
                        // lock the worker sets it under, so the abort lands only inside its try.
                        if (!_processingFinished.WaitOne(_processingTimeout.Value))
                            lock (_processingFinished)
                                if (!_processingFinished.WaitOne(0))
                                    _thread.Abort(TimeoutSignal);
                        break;
                    case 1: // stop watching
                        return;
                }
            }
        }

        /// <summary>
        /// Worker loop: take a message, signal start, process, signal finish, then check for Stop
        /// between messages.
        /// </summary>
        private void Processing(object processorObj)
        {
            var processor = (TProcessor)processorObj;
            var message = default(TMessage);

            for (; ; )
            {
                // Non-null here only after a suspension, so the same message is processed again
                // after Resume.
                if (message == null)
                {
                    _canTake.Wait();
                    lock (_queue)
                    {
                        // Checked before taking, so Stop ends the loop even when messages are
                        // still queued.
                        if (_isAddingCompleted)
                            break;
                        if (!_queue.TryTake(out message))
                        {
                            // Reset under the same lock Send sets it under, so a concurrent add
                            // cannot have its signal lost.
                            _canTake.Reset();
                            continue;
                        }
                        else
                            _canAdd.Set();
                    }
                }

                try
                {
                    // Reset before the start signal so the watchdog times this message. With a 5 s
                    // timeout and a 7 s message, its wait fails at 5 s, finish is still unset
                    // under the lock, and the worker is aborted.
                    _processingFinished.Reset();
                    _processingStarted.Set();

                    message.Process(processor);

                    lock (_processingFinished)
                        _processingFinished.Set();
                    message = null;
                }
                catch (ActorSuspendException)
                {
                    // Marking finished before blocking keeps the suspended time from counting
                    // toward the timeout.
                    _processingFinished.Set();
                    _isSuspended = true;
                    _resume.WaitOne();
                    _isSuspended = false;
                    // _resume is manual-reset; resetting it makes the next suspension block again.
                    _resume.Reset();
                }
                catch (Exception e)
                {
                    var failedMessage = message;
                    // Cleared so a failed or timed-out message is dropped rather than retried.
                    message = null;
                    try
                    {
                        var error = Error;
                        if (error != null)
                        {
                            try
                            {
                                // Handler exceptions are swallowed so one bad handler cannot end
                                // the worker.
                                error(processor, new ActorExceptionEventArgs<TMessage>(failedMessage, e));
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // For a watchdog abort, ResetAbort stops the rethrow and the loop
                        // continues; any other exception marks the finish so the watchdog stops
                        // waiting.
                        var tae = e as ThreadAbortException;
                        if (tae != null && tae.ExceptionState == TimeoutSignal)
                            Thread.ResetAbort();
                        else
                            lock (_processingFinished)
                                _processingFinished.Set();
                    }
                    catch (ThreadAbortException tae)
                    {
                        // The watchdog's abort can also land while the error handler runs.
                        if (tae.ExceptionState == TimeoutSignal)
                            Thread.ResetAbort();
                    }
                }

                // Checked after every message so Stop takes effect between messages.
                lock (_queue)
                    if (_isAddingCompleted)
                        break;
            }
        }

        /// <summary>
        /// Returns silently after Dispose and blocks while a bounded queue is full. With capacity
        /// 2, the second add brings the count to 2 and closes the gate; the third sender waits
        /// until the worker takes one.
        /// </summary>
        public void Send(TMessage message)
        {
            if (_isDisposed)
                return;

            _canAdd.Wait();

            lock (_queue)
            {
                // The TryAdd result is not checked.
                _queue.TryAdd(message);
                _canTake.Set();
                // Capacity 0 means unbounded. Senders that passed the gate together may each add,
                // so the count can go past the capacity. After Stop the gate stays open, since the
                // worker no longer takes.
                if (_queueCapacity > 0 && _queue.Count >= _queueCapacity && !_isAddingCompleted)
                    _canAdd.Reset();
            }
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                // Set first so Send and Resume become no-ops during teardown.
                _isDisposed = true;
                if (!_isAddingCompleted)
                    Stop();

                _canAdd.Dispose();
                _canTake.Dispose();
                _processingStarted.Dispose();
                _processingFinished.Dispose();
                _stopWatching.Dispose();
                _resume.Dispose();
            }
        }

        /// <summary>
        /// Stops taking messages, releases a suspended worker and waiting senders, waits for the
        /// worker and then the watchdog. Queued messages are left unprocessed. Exceptions are
        /// swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (_queue)
                {
                    // Opening both gates under the lock wakes a waiting worker, which then sees
                    // the flag and exits.
                    _isAddingCompleted = true;
                    _canTake.Set();
                    _canAdd.Set();
                }

                _resume.Set();
                // The worker is joined before the watchdog is stopped, so a message still running
                // during shutdown can still be timed out.
                _thread.Join();

                if (_watchThread != null)
                {
                    _stopWatching.Set();
                    _watchThread.Join();
                }
            }
            catch (Exception)
            {
            }
        }

        private readonly ManualResetEvent _resume = new ManualResetEvent(false);

        public void Resume()
        {
            if (_isDisposed)
                return;

            _resume.Set();
        }

        /// <summary>
        /// Only the queue count is polled, so true can come back while the last taken message is
        /// still processing. A null timeout waits without limit.
        /// </summary>
        public bool WaitAllMessages(TimeSpan? timeout)
        {
            var start = DateTime.Now;
            while (timeout == null || DateTime.Now - start < timeout.Value)
            {
                if (_queue.Count == 0)
                    return true;
                Thread.Sleep(MessageWaitPollInterval);
            }
            return false;
        }

        public bool IsSuspended
        {
            get
            {
                // True while the worker is blocked waiting for Resume.
                return _isSuspended;
            }
        }
    }
}
