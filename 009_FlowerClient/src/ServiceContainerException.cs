using System;

namespace Flower.Client
{
    /// <summary>
    ///   Thrown when a client application has been unable to obtain a reference
    ///   to an implementation of IServiceContainer.
    /// </summary>
    /// <remarks>
    ///   This exception is mainly thrown when there is failure to resolve an 
    ///   instance of IServiceContainer from within a remote location over WCF.
    /// </remarks>
    public class ServiceContainerException : Exception
    {
        /// <summary>
        /// The constructor is internal, so only this assembly raises this exception; the inner
        /// exception carries the actual cause of the failed resolution.
        /// </summary>
        internal ServiceContainerException(Exception innerException)
            : base("Service container cannot be obtained by the client.",
                   innerException)
        {
        }
    }
}
