using System;

namespace Flower.Workflow
{
    public class ProcessBuilderException: Exception
    {
        /// <summary>
        /// Internal constructor, so only this assembly and Flower.Processing (through
        /// InternalsVisibleTo) can raise it; callers can still catch it.
        /// </summary>
        internal ProcessBuilderException(string message) : base(message)
        {
        }
    }
}
