/*
 * Turns an exception from an activity call into a timed retry: the activity pointer goes back to
 * where it was before the call, the retry counter grows, and the process is suspended through the
 * @Suspend script with its state saved in the same transaction. The wait doubles on each try. Once
 * the counter reaches the maximum it is reset and the exception is returned as an
 * UnhandledException interruption, not thrown. A successful call resets the counter.
 */
using System;
using System.Threading;
using AopAlliance.Intercept;
using Flower.Client;
using Flower.Processing.Interruptions;
using Flower.Workflow;

namespace Flower.Processing.Advices
{

    internal class Retrying : IMethodInterceptor
    {
        private const string SUSPEND_SCRIPT = "@Suspend";

        private readonly double _waitTimeSec;
        private readonly int _maxTries;

        public Retrying(double waitTimeSec, int maxTries)
        {
            _waitTimeSec = waitTimeSec;
            _maxTries = maxTries;
        }

        public object Invoke(IMethodInvocation invocation)
        {
            if (invocation.Arguments.Length < 1) return invocation.Proceed();

            // Activities flagged DontRetry run without any of this handling, so their exceptions
            // propagate.
            var flags = invocation.Target as IExecutionFlagsHolder;
            if (flags != null && flags.ExecutionFlags.HasFlag(ExecutionFlags.DontRetry))
                return invocation.Proceed();

            var processor = invocation.Arguments[0] as Processor;
            if (processor == null) return invocation.Proceed();

            // Captured before the call because the activity may move the pointer before failing;
            // restoring it makes the retry rerun the same activity.
            var retryPoint = processor.State.__ActivityPointer;

            try
            {
                var result = invocation.Proceed();
                processor.State.__RetriesCount = 0;
                return result;
            }
            catch (Exception ex)
            {
                // ResetAbort cancels the thread abort so this thread can go on to suspend or
                // report the failure.
                if (ex is ThreadAbortException) Thread.ResetAbort();

                if (processor.State.__RetriesCount < _maxTries)
                {
                    // With waitTimeSec = 5: the first retry waits 5 s (5*1), the second 10 s
                    // (5*2), the third 20 s (5*4).
                    var timeout = TimeSpan.FromSeconds(_waitTimeSec*(1 << processor.State.__RetriesCount)); // Количество попыток возводиться в степень двойки
                    var wakeupTime = DateTime.Now + timeout;

                    processor.Log.Warning(() => string.Format("Exception occured. Retrying at {0}.", wakeupTime), ex);
                    processor.State.__ActivityPointer = retryPoint;

                    ++processor.State.__RetriesCount;

                    // Суспендируем процесс до момента новой попытки
                    string linkId;
                    // The isolation level follows the ambient transaction, if any, because
                    // TransactionScope rejects joining a transaction with a different level.
                    var trOptions = new System.Transactions.TransactionOptions
                    {
                        IsolationLevel = System.Transactions.Transaction.Current?.IsolationLevel ?? System.Transactions.IsolationLevel.ReadCommitted,
                        Timeout = processor.CurrentSettings.ProcessorTransactionTimeout
                    };
                    using (var trScope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, trOptions))
                    {
                        var suspendResult = processor.Client.CreateScript()
                            .SetText(SUSPEND_SCRIPT)
                            .AddParameter("pid", processor.Pid)
                            .AddParameter("until", ScriptHelper.GetJsDate(wakeupTime))
                            .Execute();

                        linkId = suspendResult.Get<string>("linkId");

                        // Сохраним состояние в базу
                        processor.SaveState(true);

                        // Without Complete, disposing the scope rolls back both the suspend script
                        // and the saved state.
                        trScope.Complete();
                    }

                    return new Interruptions.Suspention {Stop = true, Until = wakeupTime, LinkId = linkId};
                }

                processor.Log.Error("Exception occured. No reties left.", ex);
                processor.State.__RetriesCount = 0;

                return new Interruptions.UnhandledException {Exception = ex};
            }
        }
    }

}
