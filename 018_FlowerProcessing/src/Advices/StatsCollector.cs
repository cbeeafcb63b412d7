/*
 * Times each Do call made on an Activity with a Processor argument. It accumulates the count and
 * total duration per activity name and process state type in a concurrent dictionary. A timer
 * started in the constructor prints all entries, slowest average first, once per interval. Entries
 * are never removed, so the figures cover the collector's whole lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using AopAlliance.Intercept;
using Flower.Logging;

namespace Flower.Processing.Advices
{

    public class StatsCollector : IMethodInterceptor
    {
        private static readonly Log Log = LogManager.CreateLog(typeof(StatsCollector).Name);

        private readonly ConcurrentDictionary<string, StatEntry> _stats = new ConcurrentDictionary<string, StatEntry>();
        /// <summary>
        /// Held in a field so the timer stays referenced, and keeps firing, as long as the
        /// collector lives.
        /// </summary>
        private readonly Timer _printTimer;

        public StatsCollector(TimeSpan printInterval)
        {
            // The first print comes after one interval, then once per interval.
            _printTimer = new Timer(_ => PrintStats(), null, printInterval, printInterval);
        }

        private void PrintStats()
        {
            var snapshot = _stats.Values.OrderByDescending(s => s.AvgTime).ToList();
            // Nothing is logged until at least one call has been recorded.
            if (snapshot.Count <= 0) return;

            Log.Info("Statistics collected:");
            foreach (var stat in snapshot)
            {
                Log.Info(() => string.Format("{0}: total time {1}, avg. time {2}, number of execs {3}.", stat.ActivityName, stat.TotalTime, stat.AvgTime, stat.NumberOfExecutions));
            }
        }

        public object Invoke(IMethodInvocation invocation)
        {
            // Only methods named Do are timed; every other intercepted call passes straight
            // through.
            if (invocation.Method.Name != "Do") return invocation.Proceed();

            var act = invocation.Target as Activity;
            if (act == null) return invocation.Proceed();

            var proc = invocation.Arguments[0] as Processor;
            if (proc == null) return invocation.Proceed();

            var started = DateTime.Now;

            try
            {
                // The finally block records the duration even when the call throws.
                return invocation.Proceed();
            }
            finally
            {
                var ended = DateTime.Now;

                var actName = act.Name + "@" + proc.State.GetType().FullName;
                _stats.AddOrUpdate(actName, 
                    actKey => new StatEntry
                    {
                        ActivityName       = actName,
                        NumberOfExecutions = 1,
                        TotalTime          = ended - started
                    },
                    (actKey, stat) =>
                    {
                        // AddOrUpdate can run this delegate concurrently on the same entry, so
                        // the increments are made under the entry's lock.
                        lock (stat)
                        {
                            ++stat.NumberOfExecutions;
                            stat.TotalTime += ended - started;
                        }

                        return stat;
                    });
            }
        }

        private class StatEntry
        {
            public string ActivityName;
            public long NumberOfExecutions;
            public TimeSpan TotalTime;

            /// <summary>
            /// Each entry starts with one execution, so the divisor is never zero; e.g. 3 runs
            /// totalling 300 ms give an average of 100 ms.
            /// </summary>
            public TimeSpan AvgTime
            {
                get { return TimeSpan.FromMilliseconds(TotalTime.TotalMilliseconds / NumberOfExecutions); }
            }
        }
    }

}
