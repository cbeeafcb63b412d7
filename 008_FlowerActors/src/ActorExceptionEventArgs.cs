/*
 * Carries the message whose processing threw, plus the exception, to actor Error handlers; both
 * are set at construction.
 */
using System;

namespace Flower.Actors
{
    public class ActorExceptionEventArgs<TMessage> : EventArgs
    {
        public TMessage Message { get; private set; }
        public Exception Exception { get; private set; }
        public ActorExceptionEventArgs(TMessage message, Exception exception)
        {
            this.Message = message;
            this.Exception = exception;
        }
    }
}
