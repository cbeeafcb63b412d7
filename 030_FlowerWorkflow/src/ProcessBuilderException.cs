using System;

namespace Flower.Workflow
{
    public class ProcessBuilderException: Exception
    {
        /// <summary>
        /// Internal constructor, so only this assembly can raise it; callers can still catch it.
        /// </summary>
        internal ProcessBuilderException(string message) : base(message)
        {
        }
    }
}
