using System;
using System.Collections.Generic;

namespace Flower.Logging
{
	/// <summary>
	/// Represents settings used to initialize a LogManager instance.
	/// This class is set up as an object used to pass parameters from configuration XML to log manager constructor.
	/// </summary>
	internal class LogManagerSettings
	{
		/// <summary>
		/// Entries whose level is declared after this one are dropped.
		/// </summary>
		public LoggingLevel LoggingLevel { get; set; }
		public ICollection<ILogSink> Sinks { get; set; }
		/// <summary>
		/// Zero or less disables the periodic flush timer.
		/// </summary>
		public TimeSpan FlushPeriod { get; set; }
	}
}
