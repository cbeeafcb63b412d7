/*
 * Saves the processor's state after each activity call that takes a Processor first argument,
 * unless the activity is flagged DontSave.
 */
using AopAlliance.Intercept;
using Flower.Workflow;

namespace Flower.Processing.Advices
{

    internal class StateSaving : IMethodInterceptor
    {
        public object Invoke(IMethodInvocation invocation)
        {
            if (invocation.Arguments.Length < 1) return invocation.Proceed();

            var processor = invocation.Arguments[0] as Processor;
            if (processor == null) return invocation.Proceed();

            var flags = invocation.Target as IExecutionFlagsHolder;
            if (flags != null && flags.ExecutionFlags.HasFlag(ExecutionFlags.DontSave))
                return invocation.Proceed();

            // If the call throws, the save below is skipped and the exception propagates to outer
            // advices.
            var result = invocation.Proceed();
            
            // Всегда сохраняем текущее состояние процессоров после запуска итерации
            processor.SaveState(false);

            return result;
        }
    }

}
