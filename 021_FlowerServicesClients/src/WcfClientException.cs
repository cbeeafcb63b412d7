using System;
using System.ServiceModel;

namespace Flower.Services.Clients
{
	/// <summary>
	/// Wraps an exceptions thrown by service method invocation.
	/// </summary>
	public class WcfClientException : Exception
	{
		/// <summary>
		/// innerException must not be null, because its Message is read while building the message.
		/// </summary>
		public WcfClientException(Exception innerException)
			:
			base(string.Concat("Exception has been thrown by the WCF client: ", innerException.Message), innerException)
		{
		}
	}
}
