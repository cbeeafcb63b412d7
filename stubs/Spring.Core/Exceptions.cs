// Stand-in for Spring.NET's Spring.Objects.Factory exceptions, written from the callers in this
// project (only the members they use); not the maker's code.
using System;

namespace Spring.Objects.Factory
{
	/// <summary>Thrown when an object is asked for by a name that no definition (nor parent context) has.</summary>
	public class NoSuchObjectDefinitionException : Exception
	{
		public NoSuchObjectDefinitionException(string name)
			: base(string.Format("No object named '{0}' is defined.", name))
		{
		}
	}

	/// <summary>
	/// Thrown when configuration can't be read or parsed; a missing file comes as the inner
	/// FileNotFoundException.
	/// </summary>
	public class ObjectDefinitionStoreException : Exception
	{
		public ObjectDefinitionStoreException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
