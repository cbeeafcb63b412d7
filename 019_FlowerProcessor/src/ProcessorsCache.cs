/*
 * Holds processors by pid between executions and drops each one once it has been cached for the
 * configured unload timeout. A background thread started in the constructor checks once a second,
 * gathering expired pids under the read lock and removing them under the write lock. Take hands a
 * processor out and removes it in one step; Put records when it was cached. Dispose stops and
 * joins the thread before disposing the lock and event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flower.Logging;
using Flower.Processing;

namespace Flower.Processor
{
	internal sealed class ProcessorsCache : IDisposable
	{
		private static readonly Log Log = LogManager.CreateLog(typeof(ProcessorsCache).Name);
		private static readonly TimeSpan ExpirationCheckInterval = TimeSpan.FromSeconds(1);

		private struct CachedProcessor
		{
			public Processing.Processor Processor;
			public DateTime PutToCacheAt;
		}

		private readonly ProcessorSettings _setting = ApplicationContext.GetProcessorSettings();
		private readonly ManualResetEventSlim _expirationCheckerStopEvent = new ManualResetEventSlim();
		private readonly Dictionary<string, CachedProcessor> _cachedProcessors = new Dictionary<string, CachedProcessor>();
		private readonly ReaderWriterLockSlim _cachedProcessorsLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
		private readonly Thread _expirationCheckingThread;
		private bool _isDisposed;

		public ProcessorsCache()
		{
			_expirationCheckingThread = new Thread(CheckExpiration);
			_expirationCheckingThread.Start();
		}

		private void CheckExpiration(object state)
		{
			Log.Trace("Expiration checking thread started.");

			var expiredPids = new List<string>();
			// Wait returns true only once Dispose sets the event; until then it times out each
			// second and a check runs.
			while (!_expirationCheckerStopEvent.Wait(ExpirationCheckInterval))
			{
				var now = DateTime.Now;

				_cachedProcessorsLock.EnterReadLock();
				try
				{
					// With a 30-minute timeout, a processor put at 12:00:00 is removed by the
					// first check at or after 12:30:00.
					expiredPids.AddRange(_cachedProcessors.Values
						.Where(prc => now - prc.PutToCacheAt >= _setting.ProcessUnloadTimeout)
						.Select(prc => prc.Processor.Pid));
				}
				finally
				{
					_cachedProcessorsLock.ExitReadLock();
				}

				if (expiredPids.Count > 0)
				{
					Log.Trace(
						() => string.Format(
							"Cached processor(s) {0} have expired.",
							string.Join(", ", expiredPids)));

					// Removal is a separate write-locked step, and Remove does nothing for a pid
					// no longer present.
					_cachedProcessorsLock.EnterWriteLock();
					try
					{
						foreach (var pid in expiredPids)
						{
							_cachedProcessors.Remove(pid);
						}
					}
					finally
					{
						_cachedProcessorsLock.ExitWriteLock();

						// The list is reused across checks, so it is cleared after each removal.
						expiredPids.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Returns null on a miss. A write lock is needed because a hit also removes the entry.
		/// </summary>
		public Processing.Processor Take(string pid)
		{
			if (_isDisposed)
			{
				throw new ObjectDisposedException("ProcessorsCache is disposed.");
			}

			_cachedProcessorsLock.EnterWriteLock();
			try
			{
				CachedProcessor cachedProcessor;
				if (_cachedProcessors.TryGetValue(pid, out cachedProcessor))
				{
					Log.Trace(() => string.Format("Got processor {0} from the cache.", pid));
					_cachedProcessors.Remove(pid);
					return cachedProcessor.Processor;
				}

				return null;
			}
			finally
			{
				_cachedProcessorsLock.ExitWriteLock();
			}
		}

		public void Put(Processing.Processor processor)
		{
			if (_isDisposed)
			{
				throw new ObjectDisposedException("ProcessorsCache is disposed.");
			}

			_cachedProcessorsLock.EnterWriteLock();
			try
			{
				Log.Trace(() => string.Format("Putting processor {0} to the cache.", processor.Pid));
				// Dictionary.Add throws if the pid is already cached.
				_cachedProcessors.Add(processor.Pid, new CachedProcessor
				{
					Processor = processor,
					PutToCacheAt = DateTime.Now
				});
			}
			finally
			{
				_cachedProcessorsLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Dispose can run more than once, but only the first call stops the thread.
		/// </summary>
		public void Dispose()
		{
			if (!_isDisposed)
			{
				_expirationCheckerStopEvent.Set();
				_expirationCheckingThread.Join();
				_isDisposed = true;
				_cachedProcessorsLock.Dispose();
				_expirationCheckerStopEvent.Dispose();
			}

			GC.SuppressFinalize(this);
		}
	}
}
