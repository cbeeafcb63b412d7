/*
 * Routes an exception from an activity call to the activity's own handler. The first
 * ExceptionContainer whose type matches gets the exception, the processor's activity pointer moves
 * to that handler, and the call returns null instead of throwing. Other targets, calls without a
 * Processor argument and unmatched exceptions pass through.
 */
using System.Linq;
using AopAlliance.Intercept;
using Flower.Workflow;

namespace Flower.Processing.Advices
{

    internal class ExceptionHandling : IMethodInterceptor
    {
        public object Invoke(IMethodInvocation invocation)
        {
            var activity = invocation.Target as Activity;
            if (activity == null) return invocation.Proceed();

            var processor = invocation.Arguments[0] as Processor;
            if (processor == null) return invocation.Proceed();

            try
            {
                return invocation.Proceed();
            }
            catch (System.Exception ex)
            {
                // IsInstanceOfType also matches subclasses, so container order decides which
                // handler wins when several fit.
                var handler = activity.ExceptionContainers.FirstOrDefault(cnt => cnt.ExceptionType.IsInstanceOfType(ex));
                if (handler != null)
                {
                    // Saving exception into variable
                    handler.Exception = ex;

                    // Set position of handler
                    processor.State.__ActivityPointer = handler.HandlerPosition;
                    return null;
                }

                throw;
            }
        }
    }

}
