/*
 * Writes a trace line before each activity call on a processor, traces any non-null result as an
 * interruption, and logs exceptions as errors before rethrowing them.
 */
using AopAlliance.Intercept;
using Flower.Workflow;

namespace Flower.Processing.Advices
{

    internal class Logging : IMethodInterceptor
    {
        private readonly ILog _log;

        public Logging(ILog log)
        {
            _log = log;
        }
        
        public object Invoke(IMethodInvocation invocation)
        {
            var prc = invocation.Arguments[0] as Processor;
            if (prc == null) return invocation.Proceed();

            // Unlike the Processor check, this cast is direct, so a target that is not an Activity
            // throws InvalidCastException here.
            var act = (Activity) invocation.Target;

            _log.Trace(() => string.Format("Executing activity {0} on processor {1}.", act.Name, prc.GetHashCode()));

            try
            {
                var interruption = invocation.Proceed();

                if (interruption != null) _log.Trace(() => string.Format("Interruption {0}.", interruption));
                return interruption;
            }
            catch (System.Exception ex)
            {
                _log.Error(string.Format("Exception in activity {0}:\n{1}", act.Name, ex));
                // A bare throw keeps the original stack trace for outer advices.
                throw;
            }
        }
    }

}
