/*
 * Copies one embedded SQL script, found as "<ScriptsNamespace>.<resource>.sql", to the writer
 * unchanged. It runs at the position set by the order passed to the constructor, and Settings are
 * not used.
 */
using System.IO;
using System.Reflection;

namespace Flower.SqlServer.Directory.DbGenerator.Generators
{
    class Script : IGenerator
    {
        private readonly int _order;
        private readonly string _scriptResource;

        public Script(int order, string scriptResource)
        {
            _order = order;
            _scriptResource = scriptResource;
        }

        public int Order
        {
            get { return _order; }
        }

        public void Generate(TextWriter writer, Settings settings)
        {
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(Program.ScriptsNamespace + "." + _scriptResource + ".sql")))
                writer.WriteLine(reader.ReadToEnd());
        }
    }
}
