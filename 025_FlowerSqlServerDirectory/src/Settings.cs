namespace Flower.SqlServer.Directory
{
	/// <summary>
	/// Names a configured connection string; holds the name, not the connection text.
	/// </summary>
	public sealed class Settings
	{
		/// <summary>
		/// Gets the name of the connection string.
		/// </summary>
		/// <value>
		/// The name of the connection string.
		/// </value>
		public string ConnectionStringName { get; set; }
	}
}
