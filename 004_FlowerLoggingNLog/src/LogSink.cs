using System;
using System.Collections.Generic;
using Flower.Logging;
using NLog;

namespace Flower.Logging.NLog {
    /// <summary>
    /// Logging message sink that feeds them to the NLog library.
    /// </summary>
    public class LogSink: ILogSink {
        private static LogLevel FlowerSeverityToNLog(LoggingLevel level) {
            switch (level) {
                case LoggingLevel.Fatal:
                    return LogLevel.Fatal;
                case LoggingLevel.Error:
                    return LogLevel.Error;
                case LoggingLevel.Warning:
                    return LogLevel.Warn;
                case LoggingLevel.Info:
                    return LogLevel.Info;
                case LoggingLevel.Trace:
                    // Flower's Trace maps to NLog's Trace, the lowest NLog level, not to NLog's Debug.
                    return LogLevel.Trace;
                default:
                    // Any severity without a mapping throws here, before anything is logged for
                    // the entry.
                    throw new ArgumentOutOfRangeException("level");
            }
        }

        /// <summary>
        /// Dispatches a log entry object.
        /// </summary>
        /// <param name="entry">The entry to dispatch.</param>
        public void Dispatch(LogEntry entry) {
            Logger logger;
            if(!_loggers.TryGetValue(entry.Source, out logger)) {
                logger = global::NLog.LogManager.GetLogger(entry.Source);
                _loggers.Add(entry.Source, logger);
            }

            var level = FlowerSeverityToNLog(entry.Severity);

            if(entry.Exception != null) {
                bool firstLine = true;
                // Split on '\n' alone, so a "\r\n" message keeps a trailing '\r' on each line; a
                // message with no newline yields one line.
                foreach(var line in entry.Message.Split('\n')) {
                    if(firstLine) {
                        // The exception goes with the first line only, so it is written once per
                        // entry rather than once per line.
                        logger.LogException(level, line, entry.Exception);
                        firstLine = false;
                    } else {
                        logger.Log(level, line);
                    }
                }
            } else {
                foreach(var line in entry.Message.Split('\n')) {
                    logger.Log(level, line);
                }
            }
        }

        /// <summary>
        /// Flushes the sink's buffered messages if it buffers.
        /// </summary>
        public void Flush() {
            // Nothing to do
        }

        /// <summary>
        /// One logger is cached per source name; a plain Dictionary, so concurrent Dispatch calls
        /// are not guarded.
        /// </summary>
        readonly Dictionary<string, Logger> _loggers = new Dictionary<string, Logger>();
    }
}
