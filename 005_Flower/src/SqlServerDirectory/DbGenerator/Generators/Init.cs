/*
 * Writes the Init.sql template with the DefaultAdmin marker replaced by settings.DefaultAdmin; its
 * Order of 100 is above the 3 used by the procedure generators.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	class Init : IGenerator
	{
		private static readonly string InitScriptTemplate;

		static Init()
		{
			Assembly thisAssembly = Assembly.GetExecutingAssembly();
			using (var initScriptTemplateReader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.Init.sql")))
			{
				InitScriptTemplate = initScriptTemplateReader.ReadToEnd();
			}
		}

		public int Order { get { return 100;} }

		public void Generate(TextWriter writer, Settings settings)
		{
			var initScript = new StringBuilder(InitScriptTemplate);

			// Doubling a single quote is how T-SQL escapes it inside a string literal; a null
			// setting simply removes the marker.
			initScript.Replace("/*--DefaultAdmin--*/", settings.DefaultAdmin != null ? settings.DefaultAdmin.Replace("'", "''") : null);

			writer.WriteLine(initScript);
			writer.WriteLine();
		}
	}
}
