/*
 * Runs a user handler for a caught exception: the stored exception is cast to TException and
 * passed with the processor to Handler, and then the pointer advances.
 */
using System;
using Flower.Workflow;

namespace Flower.Processing.Activities
{
    [Transactional]
    [SaveAfter]
    public class Catch<TException> : Activity
        where TException : Exception
    {
        internal Catch()
        {
        }

        internal ExceptionContainer ExceptionContainer { get; set; }

        internal Action<IContext, TException> Handler { get; set; }

        public override bool IsBlocking
        {
            get { return true; }
        }

        public override Interruption Do(Processor processor)
        {
            // The cast throws InvalidCastException if the stored exception is not a TException.
            Handler.Invoke(processor, (TException)ExceptionContainer.Exception);
            processor.State.__ActivityPointer += 1;
            return null;
        }
    }
}
