using System;

namespace Flower.Logging.Sinks
{
	/// <summary>
	/// Implements a log sink which writes to the console.
	/// </summary>
	public class ConsoleLogSink : ILogSink
	{
		public void Dispatch(LogEntry entry)
		{
			// The exception text, when present, goes on the lines after the message.
			if (entry.Exception == null)
				Console.WriteLine("{0} {1} [{2}]: {3}", entry.Severity, entry.Timestamp, entry.Source, entry.Message);
			else
				Console.WriteLine("{0} {1} [{2}]: {3}\n{4}", entry.Severity, entry.Timestamp, entry.Source, entry.Message, entry.Exception);
		}

		/// <summary>
		/// Nothing is buffered here, so there is nothing to flush.
		/// </summary>
		public void Flush() {}
	}
}
