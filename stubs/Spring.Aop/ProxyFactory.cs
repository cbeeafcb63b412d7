// Stand-in for Spring.NET's Spring.Aop.Framework.ProxyFactory, written from the callers in this
// project (only the members they use); not the maker's code. The proxy types themselves are
// made by Castle.Core's DynamicProxy.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AopAlliance.Aop;
using AopAlliance.Intercept;
using Castle.DynamicProxy;
using Spring.Aop.Support;
using IAopInterceptor = AopAlliance.Intercept.IInterceptor;
using ICastleInterceptor = Castle.DynamicProxy.IInterceptor;

namespace Spring.Aop.Framework
{
	/// <summary>
	/// Builds an interface proxy: around a target (the proxy implements every public interface
	/// of the target), or without target for one interface whose calls an interceptor answers.
	/// Advisors are nested by ascending Order (lowest outermost); equal Orders keep the order in
	/// which they were added.
	/// </summary>
	public class ProxyFactory
	{
		private static readonly ProxyGenerator Generator = new ProxyGenerator();

		private readonly object _target;
		private readonly Type[] _interfaces;
		private readonly List<IAdvisor> _advisors = new List<IAdvisor>();

		public ProxyFactory(object target)
		{
			_target = target;
			// A target that is itself a proxy brings Castle's own interfaces along; those are left out.
			_interfaces = target.GetType().GetInterfaces()
				.Where(i => i.Assembly != typeof(ProxyGenerator).Assembly && ProxyUtil.IsAccessible(i))
				.ToArray();
		}

		public ProxyFactory(Type proxyInterface, IAopInterceptor interceptor)
		{
			_interfaces = new[] { proxyInterface };
			AddAdvisor(new DefaultPointcutAdvisor(interceptor));
		}

		public void AddAdvisor(IAdvisor advisor)
		{
			_advisors.Add(advisor);
		}

		public object GetProxy()
		{
			// OrderBy is a stable sort.
			var advisors = _advisors.OrderBy(a => a is DefaultPointcutAdvisor ? ((DefaultPointcutAdvisor)a).Order : int.MaxValue).ToArray();
			var interceptor = new AdvisorChainInterceptor(advisors, _target);
			var additional = _interfaces.Skip(1).ToArray();

			return _target == null
				? Generator.CreateInterfaceProxyWithoutTarget(_interfaces[0], additional, interceptor)
				: Generator.CreateInterfaceProxyWithTarget(_interfaces[0], additional, _target, interceptor);
		}

		/// <summary>The one Castle interceptor of a proxy: runs the advices that apply to the called method.</summary>
		private sealed class AdvisorChainInterceptor : ICastleInterceptor
		{
			private readonly IAdvisor[] _advisors;
			private readonly object _target;
			private readonly Type _targetType;
			private readonly ConcurrentDictionary<MethodInfo, IAdvice[]> _advicesByMethod = new ConcurrentDictionary<MethodInfo, IAdvice[]>();

			public AdvisorChainInterceptor(IAdvisor[] advisors, object target)
			{
				_advisors = advisors;
				_target = target;
				_targetType = target != null ? target.GetType() : null;
			}

			public void Intercept(IInvocation invocation)
			{
				var advices = _advicesByMethod.GetOrAdd(invocation.Method, method =>
					_advisors
						.Where(a =>
						{
							var pointcut = a is DefaultPointcutAdvisor ? ((DefaultPointcutAdvisor)a).Pointcut : null;
							return pointcut == null || pointcut.Matches(method, _targetType);
						})
						.Select(a => a.Advice)
						.ToArray());

				invocation.ReturnValue = new MethodInvocation(invocation, advices, _target).Proceed();
			}
		}

		private sealed class MethodInvocation : IMethodInvocation
		{
			private readonly IInvocation _invocation;
			private readonly IAdvice[] _advices;
			private readonly object _target;
			private readonly MethodInfo _method;
			private int _current = -1;

			public MethodInvocation(IInvocation invocation, IAdvice[] advices, object target)
			{
				_invocation = invocation;
				_advices = advices;
				_target = target;
				_method = invocation.GetConcreteMethod();
			}

			public MethodInfo Method { get { return _method; } }

			public object[] Arguments { get { return _invocation.Arguments; } }

			public object Target { get { return _target; } }

			/// <summary>May be called more than once (e.g. to retry); each call runs the rest of the chain again.</summary>
			public object Proceed()
			{
				var saved = _current;
				_current = saved + 1;
				try
				{
					if (_current >= _advices.Length)
					{
						// Castle calls the target directly, so its exceptions arrive unwrapped.
						_invocation.Proceed();
						return _invocation.ReturnValue;
					}

					var advice = _advices[_current];

					var interceptor = advice as IMethodInterceptor;
					if (interceptor != null)
						return interceptor.Invoke(this);

					var before = advice as IMethodBeforeAdvice;
					if (before != null)
					{
						before.Before(_method, Arguments, _target);
						return Proceed();
					}

					var throws = advice as IThrowsAdvice;
					if (throws != null)
					{
						try
						{
							return Proceed();
						}
						catch (Exception ex)
						{
							InvokeAfterThrowing(throws, ex);
							throw;
						}
					}

					throw new NotSupportedException("Unsupported advice type " + advice.GetType());
				}
				finally
				{
					_current = saved;
				}
			}

			/// <summary>Runs the AfterThrowing(ex) method whose parameter takes the exception, if any.</summary>
			private static void InvokeAfterThrowing(IThrowsAdvice advice, Exception ex)
			{
				var handler = advice.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
					.Where(m => m.Name == "AfterThrowing")
					.Select(m => new { Method = m, Parameters = m.GetParameters() })
					.Where(m => m.Parameters.Length == 1 && m.Parameters[0].ParameterType.IsInstanceOfType(ex))
					.Select(m => m.Method)
					.FirstOrDefault();

				if (handler == null)
					return;

				try
				{
					handler.Invoke(advice, new object[] { ex });
				}
				catch (TargetInvocationException tiex)
				{
					ExceptionDispatchInfo.Capture(tiex.InnerException).Throw();
				}
			}
		}
	}
}
