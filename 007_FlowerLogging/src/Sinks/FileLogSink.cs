/*
 * Appends each log entry as one formatted line, followed by its exception text when present, to a
 * UTF-8 file, opening and closing the file for every entry.
 */
using System.IO;
using System.Text;

namespace Flower.Logging.Sinks
{
	public class FileLogSink : ILogSink
	{
		private readonly string _fileName;

		public FileLogSink(string fileName)
		{
			_fileName = fileName;
		}

		public void Dispatch(LogEntry entry)
		{
			using (var writer = new StreamWriter(_fileName, true, Encoding.UTF8))
			{
				if (entry.Exception == null)
					writer.WriteLine("{0} {1} [{2}]: {3}", entry.Severity, entry.Timestamp, entry.Source, entry.Message);
				else
					writer.WriteLine("{0} {1} [{2}]: {3}\n{4}", entry.Severity, entry.Timestamp, entry.Source, entry.Message, entry.Exception);
			}
		}

		/// <summary>
		/// Nothing is left to flush, since each Dispatch closes the writer before it returns.
		/// </summary>
		public void Flush() { }
	}
}
