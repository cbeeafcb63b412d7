/*
 * Runs each activity call on a processor inside a ReadCommitted TransactionScope with the
 * configured timeout, unless the activity is flagged NoTransaction. It traces the local
 * transaction id at start and on completion.
 */
using System;
using AopAlliance.Intercept;
using Flower.Workflow;

namespace Flower.Processing.Advices
{

    internal class Transaction : IMethodInterceptor
    {
        private readonly TimeSpan _timeout;

        public Transaction(TimeSpan timeout)
        {
            _timeout = timeout;
        }

        public object Invoke(IMethodInvocation invocation)
        {
            var processor = invocation.Arguments[0] as Processor;
            if (processor == null) return invocation.Proceed();

            var flags = invocation.Target as IExecutionFlagsHolder;
            if (flags != null && flags.ExecutionFlags.HasFlag(ExecutionFlags.NoTransaction))
                return invocation.Proceed();

            var trOptions = new System.Transactions.TransactionOptions
            {
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
                Timeout = _timeout
            };
            // Required joins an ambient transaction if one exists; in that case nothing commits
            // until the outer scope completes too.
            using (var trScope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, trOptions))
            {
                var trnId = System.Transactions.Transaction.Current.TransactionInformation.LocalIdentifier;

                processor.Log.Trace(() => string.Format("Transaction {0} started.", trnId));

                var result = invocation.Proceed();
                // Reached only when Proceed returns; an exception skips Complete, so disposing the
                // scope rolls the work back.
                trScope.Complete();

                processor.Log.Trace(() => string.Format("Transaction {0} completed.", trnId));

                return result;
            }
        }
    }

}
