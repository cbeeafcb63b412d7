// Stand-in for Spring.NET's Spring.Context application contexts, written from the callers in
// this project (only the members they use); not the maker's code.
using System;
using System.Linq;
using Spring.Core.IO;

namespace Spring.Context
{
	/// <summary>A container of named objects.</summary>
	public interface IApplicationContext
	{
		/// <summary>
		/// Returns the object of that name, made on first request (singleton) or on every request
		/// (prototype); names this context lacks are asked of the parent context.
		/// </summary>
		/// <exception cref="Spring.Objects.Factory.NoSuchObjectDefinitionException">No such name here nor in a parent.</exception>
		object GetObject(string name);

		/// <summary>True when every GetObject of this name returns the same instance.</summary>
		bool IsSingleton(string name);
	}
}

namespace Spring.Context.Support
{
	/// <summary>What an XmlApplicationContext is made from.</summary>
	public class XmlApplicationContextArgs
	{
		/// <summary>Asked for names that the resources don't define (also for refs); may be null.</summary>
		public IApplicationContext ParentContext { get; set; }

		/// <summary>XML object definitions; later resources override objects of the same name.</summary>
		public IResource[] ConfigurationResources { get; set; }
	}

	/// <summary>
	/// A container read from Spring objects XML (namespace http://www.springframework.net).
	/// Definitions are read when it's made; objects are made when first asked for.
	/// </summary>
	public class XmlApplicationContext : IApplicationContext
	{
		private readonly XmlObjectFactory _factory;

		/// <param name="configurationLocations">Paths of XML files.</param>
		public XmlApplicationContext(params string[] configurationLocations)
		{
			_factory = new XmlObjectFactory(null, configurationLocations.Select(l => (IResource)new FileResource(l)));
		}

		public XmlApplicationContext(XmlApplicationContextArgs args)
		{
			_factory = new XmlObjectFactory(args.ParentContext, args.ConfigurationResources);
		}

		public object GetObject(string name)
		{
			return _factory.GetObject(name);
		}

		public bool IsSingleton(string name)
		{
			return _factory.IsSingleton(name);
		}
	}
}
