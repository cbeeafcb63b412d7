/*
 * Reads the embedded GetAncestor.sql template on each call and writes it twice: first with the
 * per-type IF/ELSE select chain and an empty Info marker, then with the general select and the
 * marker set to "Info", giving a typed variant and an info variant.
 */
using System.IO;
using System.Reflection;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
	internal class GetAncestorProcedure : IGenerator
	{
		public int Order { get { return 3; } }

		public void Generate(TextWriter writer, Settings settings)
		{
			string template;

			Assembly thisAssembly = Assembly.GetExecutingAssembly();
			using (var reader = new StreamReader(thisAssembly.GetManifestResourceStream("Flower.SqlServerDirectory.DbGenerator.Scripts.GetAncestor.sql")))
			{
				template = reader.ReadToEnd();
			}

			writer.WriteLine(template.Replace("/*--ResultSelect--*/", Helper.SpecificSelects(4))
										.Replace("/*--Info--*/", string.Empty));
			writer.WriteLine(template.Replace("/*--ResultSelect--*/", Helper.GeneralSelect(4))
										.Replace("/*--Info--*/", "Info"));
		}
	}
}
