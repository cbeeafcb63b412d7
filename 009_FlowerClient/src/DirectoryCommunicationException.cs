using System.ServiceModel;

namespace Flower.Client
{
    /// <summary>
    ///   The exception that is thrown when there is a communication problem 
    ///   when trying to reach the central directory.
    /// </summary>
    public class DirectoryCommunicationException : CommunicationException
    {
        /// <summary>
        /// Keeps the original exception as the inner exception and repeats its message, so callers
        /// catching CommunicationException still see the underlying cause.
        /// </summary>
        public DirectoryCommunicationException(CommunicationException ex)
            : base(string.Format("Directory call failed '{0}'.",
                                 ex.Message), ex)
        {
        }
    }
}
