/*
 * Holds one mutable setting, a connection string name, which stays null until set.
 */
using Flower.Directory.Scripting;

namespace Flower.SqlServerDirectory
{
	public sealed class Settings
	{
		public string ConnectionStringName { get; set; }
	}
}
