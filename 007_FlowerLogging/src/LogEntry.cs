using System;

namespace Flower.Logging
{
	/// <summary>
	/// Represents a logging message and metadata used to format it.
	/// </summary>
	public struct LogEntry
	{
		public LoggingLevel Severity { get; internal set; }
		public string Source { get; internal set; }
		public string Message { get; internal set; }
		/// <summary>
		/// Internal and cleared before queuing, so sinks only ever see an evaluated Message.
		/// </summary>
		internal Func<string> MessageFunc { get; set; }
		public Exception Exception { get; internal set; }
		/// <summary>
		/// Set by LogManager when the entry passes the filter, not when the Log method was called.
		/// </summary>
		public DateTime Timestamp { get; internal set; }
	}
}
