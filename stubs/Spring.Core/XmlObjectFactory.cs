// Stand-in for the object container behind Spring.NET's XmlApplicationContext, written from the
// callers and configuration forms of this project; not the maker's code.
//
// Reads <objects> documents with <object id type factory-method factory-object scope> holding
// <constructor-arg [name] value|ref|child> and <property name value|ref|child>.
// Value children: <value>, <ref object>, <object> (inner, no id), <list>, <dictionary> of
// <entry key child>, <null/>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Spring.Core.IO;
using Spring.Objects.Factory;

namespace Spring.Context.Support
{
	internal sealed class XmlObjectFactory
	{
		private const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		private sealed class Definition
		{
			public string Name;
			public XElement Element;
			public string Source;
			public bool IsSingleton;
		}

		/// <summary>A &lt;list&gt; before it is converted to the type of what it is given to.</summary>
		private sealed class ManagedList : List<object>
		{
		}

		/// <summary>A &lt;dictionary&gt; before it is converted to the type of what it is given to.</summary>
		private sealed class ManagedDictionary : List<KeyValuePair<object, object>>
		{
		}

		private sealed class Argument
		{
			public string Name;
			public object Value;
		}

		private readonly IApplicationContext _parent;
		private readonly Dictionary<string, Definition> _definitions = new Dictionary<string, Definition>();
		private readonly Dictionary<string, object> _singletons = new Dictionary<string, object>();
		private readonly object _sync = new object();

		/// <summary>
		/// Definitions are only read here and singletons wait for their first GetObject, whereas
		/// Spring.NET's XmlApplicationContext creates its non-lazy singletons while it is being
		/// built.
		/// </summary>
		public XmlObjectFactory(IApplicationContext parent, IEnumerable<IResource> resources)
		{
			_parent = parent;
			foreach (var resource in resources)
				Load(resource);
		}

		private void Load(IResource resource)
		{
			XDocument document;
			try
			{
				using (var stream = resource.InputStream)
					document = XDocument.Load(stream);
			}
			catch (Exception ex)
			{
				throw new ObjectDefinitionStoreException(
					string.Format("Failed to read XML object definitions from {0}: {1}", resource.Description, ex.Message), ex);
			}

			// Only top-level <object> elements are read, matched by local name; Spring.NET also
			// processes <import> and <alias> at this level, which this stub skips.
			foreach (var element in document.Root.Elements().Where(e => e.Name.LocalName == "object"))
			{
				var id = (string)element.Attribute("id");

				// An object with no id can't be asked for, and objects are made only when asked for.
				if (string.IsNullOrEmpty(id))
					continue;

				_definitions[id] = new Definition
				{
					Name = id,
					Element = element,
					Source = resource.Description,
					IsSingleton = IsSingletonElement(element),
				};
			}
		}

		/// <summary>
		/// Only scope is read; Spring.NET also honours a singleton="false" attribute, which this
		/// stub ignores, so such an object stays a singleton here.
		/// </summary>
		private static bool IsSingletonElement(XElement element)
		{
			var scope = (string)element.Attribute("scope");
			return scope == null || !string.Equals(scope.Trim(), "prototype", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsSingleton(string name)
		{
			Definition definition;
			if (_definitions.TryGetValue(name, out definition))
				return definition.IsSingleton;
			if (_parent != null)
				return _parent.IsSingleton(name);
			throw new NoSuchObjectDefinitionException(name);
		}

		public object GetObject(string name)
		{
			Definition definition;
			if (!_definitions.TryGetValue(name, out definition))
			{
				if (_parent != null)
					return _parent.GetObject(name);
				throw new NoSuchObjectDefinitionException(name);
			}

			lock (_sync)
			{
				object instance;
				if (definition.IsSingleton && _singletons.TryGetValue(definition.Name, out instance))
					return instance;

				instance = CreateObject(definition.Element, definition.Name, definition.Source);

				if (definition.IsSingleton)
					_singletons[definition.Name] = instance;
				return instance;
			}
		}

		private object CreateObject(XElement element, string name, string source)
		{
			try
			{
				// Attributes such as init-method, depends-on, lazy-init or parent are not read
				// here, so unlike Spring.NET no init method runs and no definition inherits from
				// another.
				var instance = Instantiate(element);

				foreach (var property in element.Elements().Where(e => e.Name.LocalName == "property"))
				{
					SetProperty(instance, (string)property.Attribute("name"), ResolveHolderValue(property));
				}

				return instance;
			}
			catch (Exception ex)
			{
				// Spring.NET reports such failures as ObjectCreationException; this stub wraps
				// them in InvalidOperationException instead.
				throw new InvalidOperationException(string.Format(
					"Error creating object '{0}' defined in {1}: {2}", name ?? "(inner object)", source, ex.Message), ex);
			}
		}

		private object Instantiate(XElement element)
		{
			var arguments = element.Elements().Where(e => e.Name.LocalName == "constructor-arg")
				.Select(e => new Argument
				{
					Name = (string)e.Attribute("name"),
					Value = ResolveHolderValue(e),
				})
				.ToList();

			var typeName = (string)element.Attribute("type");
			var factoryMethod = (string)element.Attribute("factory-method");
			var factoryObjectName = (string)element.Attribute("factory-object");

			if (factoryObjectName != null)
			{
				var factory = GetObject(factoryObjectName);
				var methods = factory.GetType().GetMethods(InstanceMembers).Where(m => m.Name == factoryMethod);
				return Invoke(factory, methods, arguments, factory.GetType() + "." + factoryMethod);
			}

			var type = ResolveType(typeName);

			if (factoryMethod != null)
			{
				var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
					.Where(m => m.Name == factoryMethod);
				return Invoke(null, methods, arguments, type + "." + factoryMethod);
			}

			// Non-public constructors are allowed, as configuration may make internal classes.
			return Invoke(null, type.GetConstructors(InstanceMembers), arguments, type + " constructor");
		}

		/// <summary>Calls the candidate whose parameters take the arguments with the fewest conversions.</summary>
		private static object Invoke(object target, IEnumerable<MethodBase> candidates, IList<Argument> arguments, string what)
		{
			MethodBase best = null;
			object[] bestValues = null;
			var bestCost = int.MaxValue;

			foreach (var candidate in candidates)
			{
				object[] values;
				int cost;
				if (TryBind(candidate.GetParameters(), arguments, out values, out cost) && cost < bestCost)
				{
					best = candidate;
					bestValues = values;
					bestCost = cost;
				}
			}

			if (best == null)
				throw new InvalidOperationException(string.Format(
					"No {0} takes the {1} given argument(s).", what, arguments.Count));

			try
			{
				var constructor = best as ConstructorInfo;
				return constructor != null ? constructor.Invoke(bestValues) : best.Invoke(target, bestValues);
			}
			catch (TargetInvocationException ex)
			{
				throw new InvalidOperationException(what + " failed: " + ex.InnerException.Message, ex.InnerException);
			}
		}

		private static bool TryBind(ParameterInfo[] parameters, IList<Argument> arguments, out object[] values, out int cost)
		{
			values = new object[parameters.Length];
			cost = 0;

			if (arguments.Count > parameters.Length)
				return false;

			var given = new object[parameters.Length];
			var filled = new bool[parameters.Length];
			var next = 0;

			foreach (var argument in arguments)
			{
				int index;
				if (argument.Name != null)
				{
					index = Array.FindIndex(parameters, p => p.Name == argument.Name);
				}
				else
				{
					while (next < parameters.Length && filled[next])
						next++;
					index = next;
				}

				if (index < 0 || index >= parameters.Length || filled[index])
					return false;
				filled[index] = true;
				given[index] = argument.Value;
			}

			for (var i = 0; i < parameters.Length; i++)
			{
				if (!filled[i])
				{
					// Trailing optional parameters take their defaults.
					if (!parameters[i].IsOptional)
						return false;
					values[i] = parameters[i].DefaultValue is DBNull ? Type.Missing : parameters[i].DefaultValue;
					cost += 10;
					continue;
				}

				int argumentCost;
				if (!TryConvert(given[i], parameters[i].ParameterType, out values[i], out argumentCost))
					return false;
				cost += argumentCost;
			}

			return true;
		}

		private static void SetProperty(object owner, string name, object value)
		{
			var property = FindProperty(owner.GetType(), name);
			if (property == null || property.GetSetMethod(true) == null)
				throw new InvalidOperationException(string.Format("{0} has no writable property {1}.", owner.GetType(), name));

			object converted;
			int cost;
			if (!TryConvert(value, property.PropertyType, out converted, out cost))
				throw new InvalidOperationException(string.Format(
					"Can't set property {0} of type {1} from {2}.", name, property.PropertyType, Describe(value)));

			try
			{
				property.GetSetMethod(true).Invoke(owner, new[] { converted });
			}
			catch (TargetInvocationException ex)
			{
				throw new InvalidOperationException("Setting property " + name + " failed: " + ex.InnerException.Message, ex.InnerException);
			}
		}

		private static PropertyInfo FindProperty(Type type, string name)
		{
			for (; type != null; type = type.BaseType)
			{
				var property = type.GetProperty(name, InstanceMembers | BindingFlags.DeclaredOnly);
				if (property != null)
					return property;
			}
			return null;
		}

		/// <summary>The value of a &lt;property&gt;, &lt;constructor-arg&gt; or &lt;entry&gt;: value=, ref= or one child element.</summary>
		private object ResolveHolderValue(XElement holder)
		{
			var value = holder.Attribute("value");
			if (value != null)
				return value.Value;

			var reference = (string)holder.Attribute("ref");
			if (reference != null)
				return GetObject(reference);

			return ResolveValueElement(holder.Elements().First());
		}

		private object ResolveValueElement(XElement element)
		{
			switch (element.Name.LocalName)
			{
				case "value":
					return element.Value;

				case "null":
					return null;

				case "ref":
					// Only the object attribute is read; Spring.NET's <ref> also takes local and
					// parent.
					return GetObject((string)element.Attribute("object"));

				case "object":
					return CreateObject(element, null, "an inner object");

				case "list":
					var list = new ManagedList();
					list.AddRange(element.Elements().Select(ResolveValueElement));
					return list;

				case "dictionary":
					var dictionary = new ManagedDictionary();
					foreach (var entry in element.Elements().Where(e => e.Name.LocalName == "entry"))
						dictionary.Add(new KeyValuePair<object, object>((string)entry.Attribute("key"), ResolveHolderValue(entry)));
					return dictionary;

				default:
					// Value elements that Spring.NET also accepts, such as <set> or <name-values>,
					// end here with this error.
					throw new InvalidOperationException(string.Format("Unknown value element <{0}>.", element.Name.LocalName));
			}
		}

		/// <summary>
		/// Converts a configured value to the type it is given to; cost is 0 for an exact type,
		/// 1 for a base type or null, 2 for a conversion.
		/// </summary>
		private static bool TryConvert(object value, Type type, out object result, out int cost)
		{
			result = null;
			cost = 2;

			if (type.IsByRef)
				return false;

			if (value == null)
			{
				cost = 1;
				return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
			}

			var list = value as ManagedList;
			if (list != null)
				return TryConvertList(list, type, out result);

			var dictionary = value as ManagedDictionary;
			if (dictionary != null)
				return TryConvertDictionary(dictionary, type, out result);

			if (type.IsInstanceOfType(value))
			{
				cost = value.GetType() == type ? 0 : 1;
				result = value;
				return true;
			}

			var text = value as string;
			if (text != null)
				return TryConvertString(text, Nullable.GetUnderlyingType(type) ?? type, out result);

			return false;
		}

		private static readonly Regex SpanPattern = new Regex(@"^\s*(\d+(?:\.\d+)?)\s*(ms|s|m|h|d)\s*$", RegexOptions.IgnoreCase);

		private static bool TryConvertString(string text, Type type, out object result)
		{
			result = null;
			var trimmed = text.Trim();

			try
			{
				if (type.IsEnum)
				{
					// Flags are given as "A, B".
					result = Enum.Parse(type, trimmed, true);
					return true;
				}

				if (type == typeof(TimeSpan))
				{
					var match = SpanPattern.Match(trimmed);
					if (!match.Success)
					{
						result = TimeSpan.Parse(trimmed, CultureInfo.InvariantCulture);
						return true;
					}

					var amount = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
					switch (match.Groups[2].Value.ToLowerInvariant())
					{
						case "ms": result = TimeSpan.FromMilliseconds(amount); break;
						case "s": result = TimeSpan.FromSeconds(amount); break;
						case "m": result = TimeSpan.FromMinutes(amount); break;
						case "h": result = TimeSpan.FromHours(amount); break;
						default: result = TimeSpan.FromDays(amount); break;
					}
					return true;
				}

				if (type == typeof(bool))
				{
					bool flag;
					if (!bool.TryParse(trimmed, out flag))
						return false;
					result = flag;
					return true;
				}

				// Text is turned only into enums, TimeSpan, bool and primitives; Spring.NET's type
				// converters also give types such as decimal or Type, which fail here.
				if (type.IsPrimitive)
				{
					result = Convert.ChangeType(trimmed, type, CultureInfo.InvariantCulture);
					return true;
				}
			}
			catch (Exception ex)
			{
				if (ex is FormatException || ex is OverflowException || ex is ArgumentException ||
					ex is InvalidCastException)
				{
					result = null;
					return false;
				}
				throw;
			}

			return false;
		}

		private static bool TryConvertList(ManagedList list, Type type, out object result)
		{
			result = null;

			var elementType = FindGenericArgument(type, typeof(IEnumerable<>));
			if (elementType != null)
			{
				var listType = typeof(List<>).MakeGenericType(elementType);
				if (!type.IsAssignableFrom(listType))
					return false;

				var collection = (IList)Activator.CreateInstance(listType);
				foreach (var item in list)
				{
					object element;
					int cost;
					if (!TryConvert(item, elementType, out element, out cost))
						return false;
					collection.Add(element);
				}
				result = collection;
				return true;
			}

			if (type.IsAssignableFrom(typeof(ArrayList)))
			{
				var arrayList = new ArrayList();
				foreach (var item in list)
				{
					object element;
					int cost;
					if (!TryConvert(item, typeof(object), out element, out cost))
						return false;
					arrayList.Add(element);
				}
				result = arrayList;
				return true;
			}

			return false;
		}

		private static bool TryConvertDictionary(ManagedDictionary entries, Type type, out object result)
		{
			result = null;

			var arguments = FindGenericArguments(type, typeof(IDictionary<,>));
			if (arguments == null)
				return false;

			var dictionaryType = typeof(Dictionary<,>).MakeGenericType(arguments);
			if (!type.IsAssignableFrom(dictionaryType))
				return false;
			var dictionary = (IDictionary)Activator.CreateInstance(dictionaryType);
			foreach (var entry in entries)
			{
				object key, value;
				int cost;
				if (!TryConvert(entry.Key, arguments[0], out key, out cost) || !TryConvert(entry.Value, arguments[1], out value, out cost))
					return false;
				dictionary[key] = value;
			}
			result = dictionary;
			return true;
		}

		private static Type FindGenericArgument(Type type, Type genericInterface)
		{
			var arguments = FindGenericArguments(type, genericInterface);
			return arguments != null ? arguments[0] : null;
		}

		private static Type[] FindGenericArguments(Type type, Type genericInterface)
		{
			if (type.IsGenericType && type.GetGenericTypeDefinition() == genericInterface)
				return type.GetGenericArguments();
			var found = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);
			return found != null ? found.GetGenericArguments() : null;
		}

		/// <summary>
		/// Finds a type by its assembly-qualified name (loading the assembly if need be), else by
		/// its full name in the assemblies already loaded.
		/// </summary>
		internal static Type ResolveType(string name)
		{
			// Spring.NET type aliases such as int or string are not resolved here; a name must be
			// a full or assembly-qualified type name.
			var trimmed = name.Trim();
			Type type;
			try
			{
				type = Type.GetType(trimmed, false);
			}
			catch (Exception ex)
			{
				throw new TypeLoadException(string.Format("Type '{0}' could not be loaded: {1}", trimmed, ex.Message), ex);
			}
			if (type != null)
				return type;

			var comma = FindTopLevelComma(trimmed);
			var typeName = comma < 0 ? trimmed : trimmed.Substring(0, comma).Trim();

			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(typeName, false);
				if (type != null)
					return type;
			}

			throw new TypeLoadException(string.Format("Type '{0}' could not be found.", trimmed));
		}

		private static int FindTopLevelComma(string name)
		{
			var depth = 0;
			for (var i = 0; i < name.Length; i++)
			{
				if (name[i] == '[') depth++;
				else if (name[i] == ']') depth--;
				else if (name[i] == ',' && depth == 0) return i;
			}
			return -1;
		}

		private static string Describe(object value)
		{
			if (value == null) return "null";
			if (value is string) return "\"" + value + "\"";
			if (value is ManagedList) return "a <list>";
			if (value is ManagedDictionary) return "a <dictionary>";
			return "an object of type " + value.GetType();
		}
	}
}
