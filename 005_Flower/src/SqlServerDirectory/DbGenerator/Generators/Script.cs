/*
 * Writes one embedded SQL resource verbatim, with its Order set by the caller; settings are not
 * used.
 */
using System.IO;
using System.Reflection;
using Flower.SqlServerDirectory.DbGenerator.Generators;

namespace Flower.SqlServerDirectory.DbGenerator.Generators
{
    internal class Script : IGenerator
    {
        public Script(int order, string scriptResource)
        {
            _order = order;
            _scriptResource = scriptResource;
        }

        public int Order { get { return _order; } }

        private readonly int _order;
        private readonly string _scriptResource;

        public void Generate(TextWriter writer, Settings settings)
        {
            // The resource name is built as the namespace, then the name, then ".sql", so "Types"
            // resolves to Flower.SqlServerDirectory.DbGenerator.Scripts.Types.sql.
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(Program.ScriptsNamespace + "." + _scriptResource + ".sql")))
            {
                writer.WriteLine(reader.ReadToEnd());
            }


        }
    }
}
