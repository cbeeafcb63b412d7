using System;
using Flower.Logging;

namespace Flower.Client
{
    /// <summary>
    /// Passes each Workflow.ILog call on to the wrapped Log. The Func&lt;string&gt; overloads hand
    /// the delegate over without calling it, so building the message is left to Log.
    /// </summary>
    public class WorkflowLogAdapter : Workflow.ILog
    {
        private readonly Log _log;

        /// <summary>
        /// Exposes the wrapped Log so callers can reach members that Workflow.ILog lacks.
        /// </summary>
        public Log Log
        {
            get { return _log; }
        }

        public WorkflowLogAdapter(Log log)
        {
            // A null log is not rejected here; it only fails on the first logging call.
            _log = log;
        }

        public void Trace(string message)
        {
            _log.Trace(message);
        }

        public void Info(string message)
        {
            _log.Info(message);
        }

        public void Warning(string message)
        {
            _log.Warning(message);
        }

        public void Error(string message)
        {
            _log.Error(message);
        }

        public void Fatal(string message)
        {
            _log.Fatal(message);
        }

        public void Trace(Func<string> message)
        {
            _log.Trace(message);
        }

        public void Info(Func<string> message)
        {
            _log.Info(message);
        }

        public void Warning(Func<string> message)
        {
            _log.Warning(message);
        }

        public void Error(Func<string> message)
        {
            _log.Error(message);
        }

        public void Fatal(Func<string> message)
        {
            _log.Fatal(message);
        }

        public void Warning(string message, Exception ex)
        {
            _log.Warning(message, ex);
        }

        public void Error(string message, Exception ex)
        {
            _log.Error(message, ex);
        }

        public void Fatal(string message, Exception ex)
        {
            _log.Fatal(message, ex);
        }

        public void Warning(Func<string> message, Exception ex)
        {
            _log.Warning(message, ex);
        }

        public void Error(Func<string> message, Exception ex)
        {
            _log.Error(message, ex);
        }

        public void Fatal(Func<string> message, Exception ex)
        {
            _log.Fatal(message, ex);
        }
    }
}
