/*
 * Contract for script parts: a sort key and a method that writes SQL.
 */
using System.IO;

namespace Flower.SqlServer.Directory.DbGenerator
{
    interface IGenerator
    {
        int Order { get; }

        void Generate(TextWriter writer, Settings settings);
    }
}
