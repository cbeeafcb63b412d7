/*
 * Checks the logging layer. Entries written through the shipped configuration reach the Flower.log
 * file at Info level, and a blocking flush still returns when a sink's Flush throws. A LogManager
 * built by Spring.NET from XML passes entries to NLog line by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Flower.Logging;
using NLog.Config;
using NLog.Targets;
using Spring.Context.Support;
using Spring.Core.IO;
using Xunit;

namespace Flower.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// LogManager reads the Flower.Logging.config shipped beside the binaries (007): its file
        /// sink gets entries at Info, and a Trace message is never even evaluated.
        /// </summary>
        [Fact]
        public void ShippedConfigWritesInfoToFileSinkAndSkipsTrace()
        {
            // The marker picks this run's lines out of a log file that may already hold others.
            var marker = Guid.NewGuid().ToString("N");
            var traceEvaluated = false;
            var log = LogManager.CreateLog("LoggingTests");

            log.Info("info " + marker);
            // Trace takes a delegate; the flag stays false only if the level check skips it
            // without building the message.
            log.Trace(() => { traceEvaluated = true; return "trace " + marker; });
            LogManager.Flush();

            string text;
            // FileShare.ReadWrite lets the file be read while the logger may still hold it open
            // for writing.
            using (var reader = new StreamReader(new FileStream("Flower.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            var lines = text.Split('\n').Where(l => l.Contains(marker)).ToArray();

            // Exactly one line with the marker means the Trace message was not written.
            Assert.Single(lines);
            Assert.StartsWith("Info ", lines[0]);
            Assert.Contains("[LoggingTests]: info " + marker, lines[0]);
            Assert.False(traceEvaluated);
        }

        /// <summary>
        /// Takes every entry and drops it, but always throws on Flush.
        /// </summary>
        private class FailingFlushSink : ILogSink
        {
            public void Dispatch(LogEntry entry) { }
            public void Flush() { throw new InvalidOperationException("flush failed"); }
        }

        /// <summary>
        /// A blocking flush returns even when a sink throws while flushing.
        /// </summary>
        [Fact]
        public void BlockingFlushReturnsWhenASinkThrows()
        {
            var manager = new LogManager(new LogManagerSettings { LoggingLevel = LoggingLevel.Info, Sinks = new List<ILogSink> { new FailingFlushSink() } });
            // The non-public Flush is reached by reflection; the true argument asks for the
            // blocking flush.
            var flush = typeof(LogManager).GetMethod("Flush", BindingFlags.NonPublic | BindingFlags.Instance);
            // A background thread, joined for up to 5 seconds, lets the test fail instead of
            // hanging if the flush never returns.
            var flusher = new Thread(() => flush.Invoke(manager, new object[] { true })) { IsBackground = true };
            flusher.Start();

            Assert.True(flusher.Join(5000));
            manager.Stop();
        }

        /// <summary>
        /// The NLog sink (004), named in a logging config, hands every line of an entry to NLog
        /// under the entry's source, with the exception on the first line only.
        /// </summary>
        [Fact]
        public void NLogSinkHandsEntriesToNLog()
        {
            var target = new MemoryTarget { Layout = "${level}|${logger}|${message}|${exception:format=message}" };
            var nlogConfig = new LoggingConfiguration();
            nlogConfig.AddRuleForAllLevels(target);
            // global:: names NLog's LogManager, since Flower.Logging.LogManager is also in scope
            // under that name.
            global::NLog.LogManager.Configuration = nlogConfig;

            const string xml = @"<objects xmlns='http://www.springframework.net'>
  <object id='logManager' type='Flower.Logging.LogManager, Flower.Logging'>
    <constructor-arg>
      <object type='Flower.Logging.LogManagerSettings, Flower.Logging'>
        <property name='LoggingLevel' value='Trace' />
        <property name='Sinks'><list><object type='Flower.Logging.NLog.LogSink, Flower.Logging.NLog' /></list></property>
      </object>
    </constructor-arg>
  </object>
</objects>";
            var context = new XmlApplicationContext(new XmlApplicationContextArgs
            {
                ConfigurationResources = new IResource[] { new InputStreamResource(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "test") }
            });
            var manager = (LogManager)context.GetObject("logManager");

            // The two-line message gives two NLog events, and only the first carries the
            // exception, so the second ends with an empty exception field; Warning shows as NLog's
            // Warn.
            manager.Dispatch(new LogEntry { Severity = LoggingLevel.Warning, Source = "nlogTest", Message = "one\ntwo", Exception = new InvalidOperationException("boom") });
            manager.Dispatch(new LogEntry { Severity = LoggingLevel.Trace, Source = "nlogTest", Message = "three" });
            // The assertion follows Stop, so the test relies on Stop having handed both entries to
            // NLog.
            manager.Stop();

            Assert.Equal(new[] { "Warn|nlogTest|one|boom", "Warn|nlogTest|two|", "Trace|nlogTest|three|" }, target.Logs);
        }
    }
}
