/*
 * Contract shared by single and pooled actors: sending, stopping, resuming a suspended worker,
 * waiting for an empty queue, and reporting processing failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Flower.Actors
{
    public interface IActor<TMessage> : IDisposable
    {
        IProducerConsumerCollection<TMessage> Queue { get; }
        void Send(TMessage message);
        void Stop();
        void Resume();
        bool WaitAllMessages(TimeSpan? timeout);
        bool IsSuspended { get; }
        event EventHandler<ActorExceptionEventArgs<TMessage>> Error;
    }
}
