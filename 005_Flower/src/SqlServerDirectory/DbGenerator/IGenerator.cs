/*
 * Contract for a script section: Order sorts it, Generate writes it.
 */
using System.IO;

namespace Flower.SqlServerDirectory.DbGenerator
{
    interface IGenerator
    {
        int Order { get; }

        void Generate(TextWriter writer, Settings settings);
    }
}
