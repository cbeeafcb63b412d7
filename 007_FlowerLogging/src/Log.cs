using System;

namespace Flower.Logging
{
	/// <summary>
	/// Specifies the severity of a logging message.
	/// </summary>
	public enum LoggingLevel
	{
		/// <summary>
		/// Declaration order is the severity rank: Fatal is lowest and Trace highest, so a
		/// threshold keeps its own level and every level declared above it.
		/// </summary>
		Fatal,
		Error,
		Warning,
		Info,
		Trace
	}

	/// <summary>
	/// Provides methods for creating log entries.
	/// </summary>
	public sealed class Log
	{
		private readonly string _source;

		/// <summary>
		/// Internal so that loggers are only obtained through LogManager.CreateLog.
		/// </summary>
		internal Log(string source)
		{
			_source = source;
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Trace(string message)
		{
			// Instance is read again on each call rather than cached, so no logger holds a
			// reference taken before static setup finished.
			var logManager = LogManager.Instance;

			// A null manager drops the entry silently, so logging never throws from here.
			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Trace, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Info(string message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Info, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Warning(string message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Warning, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Error(string message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Error, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Fatal(string message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Fatal, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Trace(Func<string> message)
		{
			// The delegate is invoked only if the severity passes the threshold, so costly message
			// building is skipped for filtered entries.
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Trace, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Info(Func<string> message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Info, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Warning(Func<string> message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Warning, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Error(Func<string> message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Error, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message and logging level.
		/// </summary>
		public void Fatal(Func<string> message)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Fatal, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message, exception, and logging level.
		/// </summary>
		public void Warning(string message, Exception ex)
		{
			// Only Warning, Error and Fatal take an exception.
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Warning, Exception = ex, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message, exception, and logging level.
		/// </summary>
		public void Error(string message, Exception ex)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Error, Exception = ex, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message, exception, and logging level.
		/// </summary>
		public void Fatal(string message, Exception ex)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { Message = message, Severity = LoggingLevel.Fatal, Exception = ex, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message, exception, and logging level.
		/// </summary>
		public void Warning(Func<string> message, Exception ex)
		{
			// If the delegate throws, the entry is reported as an Error carrying that exception
			// instead of the message.
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Warning, Exception = ex, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message, exception, and logging level.
		/// </summary>
		public void Error(Func<string> message, Exception ex)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Error, Exception = ex, Source = _source });
		}

		/// <summary>
		/// Creates a new log entry with the specified message, exception, and logging level.
		/// </summary>
		public void Fatal(Func<string> message, Exception ex)
		{
			var logManager = LogManager.Instance;

			if (logManager != null)
				logManager.Dispatch(new LogEntry { MessageFunc = message, Severity = LoggingLevel.Fatal, Exception = ex, Source = _source });
		}
	}
}
