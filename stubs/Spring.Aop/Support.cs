// Stand-in for Spring.NET's Spring.Aop.Support classes, written from the callers in this
// project (only the members they use); not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AopAlliance.Aop;

namespace Spring.Aop.Support
{
	/// <summary>
	/// Advisor made of an advice, an optional pointcut (none: every method) and an Order
	/// (default int.MaxValue, i.e. innermost).
	/// </summary>
	public class DefaultPointcutAdvisor : IAdvisor
	{
		public DefaultPointcutAdvisor()
		{
			Order = int.MaxValue;
		}

		public DefaultPointcutAdvisor(IAdvice advice)
			: this()
		{
			Advice = advice;
		}

		public IAdvice Advice { get; set; }

		public IPointcut Pointcut { get; set; }

		public int Order { get; set; }
	}

	/// <summary>
	/// Matches methods by their exact name.
	/// </summary>
	public class NameMatchMethodPointcut : IPointcut
	{
		private string _mappedName;

		public string MappedName
		{
			set { _mappedName = value; }
		}

		public bool Matches(MethodInfo method, Type targetType)
		{
			return method.Name == _mappedName;
		}
	}

	/// <summary>
	/// Matches every method of a target whose class itself carries the attribute (not inherited
	/// from base classes).
	/// </summary>
	public class AttributeMatchingPointcut : IPointcut
	{
		private readonly Type _attributeType;

		public AttributeMatchingPointcut(Type attributeType)
		{
			_attributeType = attributeType;
		}

		public bool Matches(MethodInfo method, Type targetType)
		{
			return targetType != null && targetType.GetCustomAttributes(_attributeType, false).Length > 0;
		}
	}

	/// <summary>
	/// Starts as a pointcut matching everything; Intersection narrows it to calls that every
	/// joined pointcut matches.
	/// </summary>
	public class ComposablePointcut : IPointcut
	{
		private readonly List<IPointcut> _parts = new List<IPointcut>();

		public ComposablePointcut Intersection(IPointcut other)
		{
			_parts.Add(other);
			return this;
		}

		public bool Matches(MethodInfo method, Type targetType)
		{
			return _parts.All(part => part.Matches(method, targetType));
		}
	}
}
