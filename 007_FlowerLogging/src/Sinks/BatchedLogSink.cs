using System.Collections.Generic;
using System.Linq;

namespace Flower.Logging.Sinks
{
	/// <summary>
	/// Represents a sink which accumulates log entries until flushed.
	/// </summary>
	public abstract class BatchedLogSink : ILogSink
	{
		/// <summary>
		/// Instances are not synchronized; each sink is meant to be driven from its single worker
		/// thread.
		/// </summary>
		private readonly int _maxBatchSize;
		private readonly List<LogEntry> _batch = new List<LogEntry>();

		/// <summary>
		/// Initializes a new sink.
		/// </summary>
		/// <param name="maxBatchSize">Maximum batch size. When the batch is full, it's automatically flushed.</param>
		protected BatchedLogSink(int maxBatchSize)
		{
			_maxBatchSize = maxBatchSize;
		}

		/// <summary>
		/// Dispatches a log entry to this sink.
		/// </summary>
		public void Dispatch(LogEntry entry)
		{
			_batch.Add(entry);

			// Uses equality, so a size of zero or less never triggers an automatic flush.
			if (_batch.Count == _maxBatchSize)
				Flush();
		}

		/// <summary>
		/// Flushes the sink, i.e. notifies this sink to finish writing the current batch.
		/// </summary>
		public void Flush()
		{
			// A copy is passed so that clearing the batch afterwards does not affect the entries
			// given to the subclass.
			Flush(_batch.ToList());
			_batch.Clear();
		}

		/// <summary>
		/// Processes a batch of entries.
		/// </summary>
		protected abstract void Flush(IEnumerable<LogEntry> entries);
	}
}
