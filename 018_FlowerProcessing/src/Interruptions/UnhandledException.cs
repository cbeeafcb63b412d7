using System;

namespace Flower.Processing.Interruptions
{

    /// <summary>
    /// Represents unhandled exception interruption
    /// </summary>
    public sealed class UnhandledException : Interruption
    {
        /// <summary>
        /// Exception which ocured while executing activities
        /// </summary>
        public Exception Exception { get; internal set; }

        internal UnhandledException()
        {
        }

        /// <summary>
        /// Returns string representation of this
        /// </summary>
        /// <returns>This type's name with aditional info</returns>
        public override string ToString()
        {
            // Throws if Exception is null, so it must be set before the object is logged.
            return $"UnhandledException[Exception = {Exception.GetType().FullName}]";
        }
    }

}
