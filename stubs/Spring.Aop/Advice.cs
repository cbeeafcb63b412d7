// Stand-in for Spring.NET's Spring.Aop advice and advisor interfaces, written from the callers
// in this project (only the members they use); not the maker's code.
using System;
using System.Reflection;
using AopAlliance.Aop;

namespace Spring.Aop
{
	/// <summary>Advice run before the target method; throwing from it stops the call.</summary>
	public interface IMethodBeforeAdvice : IAdvice
	{
		void Before(MethodInfo method, object[] args, object target);
	}

	/// <summary>
	/// Marker: the class declares a public method named AfterThrowing taking one exception
	/// parameter; it runs when the target throws. If it returns normally the original exception is
	/// rethrown.
	/// </summary>
	public interface IThrowsAdvice : IAdvice
	{
	}

	/// <summary>Decides which calls an advisor applies to.</summary>
	public interface IPointcut
	{
		/// <param name="method">The interface method called on the proxy.</param>
		/// <param name="targetType">The class of the proxy's target (null when there is none).</param>
		bool Matches(MethodInfo method, Type targetType);
	}

	/// <summary>Holds one advice and where it applies.</summary>
	public interface IAdvisor
	{
		IAdvice Advice { get; }
	}
}
