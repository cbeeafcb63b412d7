// Stand-in for the AopAlliance interfaces shipped with Spring.NET's Spring.Aop assembly,
// written from the callers in this project (only the members they use); not the maker's code.
using System.Reflection;

namespace AopAlliance.Aop
{
	/// <summary>Marker for every kind of advice.</summary>
	public interface IAdvice
	{
	}
}

namespace AopAlliance.Intercept
{
	using AopAlliance.Aop;

	/// <summary>Advice that takes over a call.</summary>
	public interface IInterceptor : IAdvice
	{
	}

	/// <summary>Runs around a method call; calls invocation.Proceed() to go on to the next advice or the target.</summary>
	public interface IMethodInterceptor : IInterceptor
	{
		object Invoke(IMethodInvocation invocation);
	}

	/// <summary>One call made through a proxy.</summary>
	public interface IMethodInvocation
	{
		/// <summary>The interface method that was called on the proxy.</summary>
		MethodInfo Method { get; }

		object[] Arguments { get; }

		/// <summary>The object the proxy was made for (null for a proxy without target).</summary>
		object Target { get; }

		/// <summary>Runs the next advice in the chain, or the target's method at the end of it.</summary>
		object Proceed();
	}
}
