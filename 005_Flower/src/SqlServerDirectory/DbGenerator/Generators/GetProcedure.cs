/*
 * Writes the Get procedure from its embedded template, replacing the marker with the per-type
 * IF/ELSE select chain from Helper.SpecificSelects indented by one tab.
 */
using System.IO;
using System.Reflection;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	internal class GetProcedure : IGenerator
	{
		public int Order { get { return 3; } }

		public void Generate(TextWriter writer, Settings settings)
		{
			string template;

			Assembly thisAssembly = Assembly.GetExecutingAssembly();
			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.GetProcedure.sql")))
			{
				template = reader.ReadToEnd();
			}

			writer.WriteLine(template.Replace("/*--SpecificSelects--*/", Helper.SpecificSelects(1)));
		}
	}
}
