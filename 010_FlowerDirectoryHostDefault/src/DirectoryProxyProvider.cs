/*
 * Wraps a directory in a Spring.NET AOP proxy whose advisors are chosen by the Advices flags, each
 * set flag adding a pointcut advisor around one advice. Any custom advisors given to the
 * constructor are appended after the built-in ones. The one-argument MakeProxy applies
 * Advices.All, and callers get the proxy back typed as IDirectory.
 */
using System;
using System.Collections;
using System.Linq;
using Flower.Directory.Host.Default.Advices;
using Flower.Services;
using Spring.Aop;
using Spring.Aop.Framework;
using Spring.Aop.Support;

namespace Flower.Directory.Host.Default
{
	public class DirectoryProxyProvider : IDirectoryProxyProvider
	{
		private readonly IAdvisor[] _customAdvisors;

		public DirectoryProxyProvider()
		{
			_customAdvisors = null;
		}

		public DirectoryProxyProvider(IList customAdvisors)
		{
			// Every element must be an IAdvisor, since Cast throws InvalidCastException at the
			// first element that is not one; a null list throws here as well.
			_customAdvisors = customAdvisors.Cast<IAdvisor>().ToArray();
		}

		public IDirectory MakeProxy(IDirectory directory)
		{
			return MakeProxy(directory, Advices.All);
		}

		public IDirectory MakeProxy(IDirectory directory, Advices advices)
		{
			if (directory == null) throw new ArgumentNullException("directory");

			// The concrete type name is passed to the logging advice.
			var instanceName = directory.GetType().Name;

			var proxyFactory = new ProxyFactory(directory);
			// Validation, logging and exception shielding get Order 10, processor notification
			// gets 20 and dispatcher notification 30; custom advisors keep whatever order they
			// already carry.
			if (advices.HasFlag(Advices.ArgumentsValidation))
			{
				proxyFactory.AddAdvisor(new DefaultPointcutAdvisor(new ArgumentsValidation()) {Order = 10});
			}

		    if (advices.HasFlag(Advices.Logging))
		    {                
                proxyFactory.AddAdvisor(
					new DefaultPointcutAdvisor(new global::Flower.Directory.Host.Default.Advices.Logging(instanceName)) { Order = 10 });
			}

			if (advices.HasFlag(Advices.ProcessorNotification))
			{
				proxyFactory.AddAdvisor(
					new DefaultPointcutAdvisor(new ProcessorNotifier())
					{
						Order = 20
					});
			}

		    if (advices.HasFlag(Advices.ProcessDispatcherNotifier))
		    {
		        proxyFactory.AddAdvisor(
		            new DefaultPointcutAdvisor(new ProcessDispatcherNotifier())
		            {
		                Order = 30
		            });
		    }

			if (advices.HasFlag(Advices.ExceptionShielding))
			{
				proxyFactory.AddAdvisor(
					new DefaultPointcutAdvisor(new ExceptionShield()) { Order = 10 });
			}

			if (_customAdvisors != null)
			{
				foreach (var customAdvisor in _customAdvisors)
				{
					proxyFactory.AddAdvisor(customAdvisor);
				}
			}

			return (IDirectory)proxyFactory.GetProxy();
		}

		[Flags]
		public enum Advices
		{
			Logging = 0x01,
			ProcessorNotification = 0x02,
			ArgumentsValidation = 0x04,
			ExceptionShielding = 0x08,
            ProcessDispatcherNotifier = 0x10,
			/// <summary>
			/// All combines the five flags above, so MakeProxy(directory) applies every built-in
			/// advice.
			/// </summary>
			All =
				ProcessDispatcherNotifier |
				ArgumentsValidation | 
				ExceptionShielding | 
				Logging | 
				ProcessorNotification,
		}
	}
}
