/*
 * Wraps each intercepted method call with trace logging: before the call it records the method
 * name, a call number, each argument and the ambient transaction's identifiers and isolation
 * level, then logs the return value, or logs the exception and rethrows it. The shared call number
 * ties the entry and exit lines of one call together.
 */
using System;
using System.Linq;
using System.Threading;
using System.Transactions;
using AopAlliance.Intercept;
using Flower.Logging;

namespace Flower.Services.Host
{
  internal class DefaultLogging : IMethodInterceptor
  {
    private readonly Log _log;
    /// <summary>
    /// Shared by concurrent calls through one interceptor, so it is only changed through
    /// Interlocked.
    /// </summary>
    private long _callNo;

    public DefaultLogging(string source)
    {
      _log = LogManager.CreateLog(source);
    }

    public object Invoke(IMethodInvocation invocation)
    {
      // Without an ambient transaction these defaults are logged: an empty local id, the default
      // Guid and Unspecified.
      Guid globalTxnId = default(Guid);
      var localTxnId = string.Empty;
      var isolationLevel = IsolationLevel.Unspecified;
      if (Transaction.Current != null)
      {
        localTxnId = Transaction.Current.TransactionInformation.LocalIdentifier;
        globalTxnId = Transaction.Current.TransactionInformation.DistributedIdentifier;
        isolationLevel = Transaction.Current.IsolationLevel;
      }

      var callNo = Interlocked.Increment(ref _callNo);
      // The message is passed as a delegate, leaving it to the log whether to build it.
      _log.Trace(() => string.Format("{0}[{1}]({2}) txn({3}:{4}, {5})",
                                     invocation.Method.Name,
                                     callNo,
                                     GetInvocationArgs(invocation),
                                     localTxnId,
                                     globalTxnId,
                                     isolationLevel
                                     ));
      try
      {
        object retval = invocation.Proceed();
				_log.Trace(() => string.Format("{0}[{1}] returning {2}", invocation.Method.Name, callNo, retval ?? "<null>"));
        return retval;
      }
      catch (Exception e)
      {
        _log.Error(string.Format("{0}[{1}] failed.", invocation.Method.Name, callNo), e);
        // Rethrows the original exception with its stack trace, so callers see the same failure as
        // without the interceptor.
        throw;
      }
    }

    private string GetInvocationArgs(IMethodInvocation invocation)
    {
    	// Pairs parameters with Arguments by index; for example, Get(string what) called with null
    	// gives "what = <null>".
    	return string.Join(", ", invocation.Method.GetParameters().Select((prm, i) => prm.Name + " = " + (invocation.Arguments[i] ?? "<null>")));
    }
  }
}
