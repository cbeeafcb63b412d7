/*
 * Times every intercepted call and keeps a count and total duration for each method name. A timer
 * logs these figures periodically, slowest average first. Invoke records in a finally block, so
 * calls that throw are counted too. The concurrent dictionary is shared by the calling threads and
 * the timer callback.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using AopAlliance.Intercept;
using Flower.Logging;

namespace Flower.Directory.Host.Default.Advices
{
	public class StatsCollector : IMethodInterceptor
	{
		private readonly Timer _printTimer;

		private readonly ConcurrentDictionary<string, StatEntry> _stats = new ConcurrentDictionary<string, StatEntry>();

		private static readonly Log Log = LogManager.CreateLog(typeof (StatsCollector).Name);

		public StatsCollector(TimeSpan printInterval)
		{
			// The first print comes one interval after construction and then once per interval;
			// the field keeps the timer referenced.
			_printTimer = new Timer(
				_=> PrintStats(),
				null, 
				printInterval /* due time */, 
				printInterval /* period */);
		}

		public object Invoke(IMethodInvocation invocation)
		{
			DateTime started = DateTime.Now;
			try
			{
				return invocation.Proceed();
			}
			finally
			{
				DateTime ended = DateTime.Now;

				// Entries are keyed by method name only, so overloads share one entry; a new entry
				// starts at one call.
				_stats.AddOrUpdate(
					invocation.Method.Name, 
					methodName => new StatEntry
					{
						MethodName = methodName,
						NumberOfCalls = 1,
						TotalTime = ended - started
					},
					(methodName, stat) =>
					{
						// Concurrent calls to one method update the same entry, so it is updated
						// under its lock.
						lock (stat)
						{
							stat.NumberOfCalls++;
							stat.TotalTime += ended - started;
						}
						return stat;
					});
			}
		}

		private void PrintStats()
		{
			var stats = _stats.Values.OrderByDescending(s => s.AvgTime).ToList();
			if (stats.Count > 0)
			{
				Log.Info("Statistics collected:");

				foreach (var stat in stats)
				{
					var s = stat;
					Log.Info(()=> string.Format(
						"{0}: total time {1}, avg. time {2}, number of calls {3}.",
						s.MethodName,
						s.TotalTime,
						s.AvgTime,
						s.NumberOfCalls));
				}
			}
		}

		private class StatEntry
		{
			public string MethodName;
			public long NumberOfCalls;
			public TimeSpan TotalTime;

			public TimeSpan AvgTime
			{
				// Example: three calls totalling 90 ms give 30 ms. NumberOfCalls is at least one,
				// because every entry is created with one call.
				get { return TimeSpan.FromMilliseconds(TotalTime.TotalMilliseconds/NumberOfCalls); }
			}
		}
	}
}
