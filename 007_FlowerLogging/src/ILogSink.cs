namespace Flower.Logging
{
	/// <summary>
	/// Implements a mechanism for outputting formatted logging messages.
	/// </summary>
	public interface ILogSink 
	{
		/// <summary>
		/// Dispatches a log entry to this sink.
		/// </summary>
		void Dispatch(LogEntry entry);

		/// <summary>
		/// Notifies this sink to flush its internals, finish writing the current batch.
		/// </summary>
		void Flush();
	}
}
