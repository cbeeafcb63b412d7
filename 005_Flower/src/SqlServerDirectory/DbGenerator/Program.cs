/*
 * Console entry point that turns a version name into a set of generators and writes their SQL in
 * ascending Order. The first argument picks the version; later arguments are options. Output goes
 * to the console unless "/o" names a file, and every generator shares one Settings instance and
 * one writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flower.SqlServerDirectory.DbGenerator.Generators;

namespace Flower.SqlServerDirectory.DbGenerator
{
    internal class Program
    {
        public const string ScriptsNamespace = "Flower.SqlServerDirectory.DbGenerator.Scripts";

        /// <summary>
        /// Output order comes from Order values, not array position. Tables and Types both have
        /// Order 1 and keep their array order, because OrderBy is a stable sort.
        /// </summary>
        private static readonly IGenerator[] Version0_1 = new IGenerator[]
        {
            new Tables(), 
            new Script(1, "Types"),
            new Script(2, "ProceduresAndFunctions"),
            new SaveProcedures(), 
            new GetProcedure(),
            new GetChildrenProcedure(),
            new GetAncestorProcedure(),
            new GetDataProcedure(),
            new RemoveProcedure(),
            new Init()
        };

        private static readonly Dictionary<string, IEnumerable<IGenerator>> Generators = new Dictionary<string, IEnumerable<IGenerator>>
        {
            {"v0.1", Version0_1}
        };

        private static void Main(string[] args)
        {
            if(args.Length < 1)
            {
                Console.WriteLine("Usage: flwsqlgen <generators> <options>");
                return;
            }
            IEnumerable<IGenerator> generators;
            if(!Generators.TryGetValue(args[0], out generators))
            {
                Console.WriteLine("Unknown script version {0}.", args[0]);
                return;
            }
            var settings = new Settings();
            var writer = Console.Out;
            bool needClose = false;
            try
            {
                // Arguments after the version are scanned as options. "/o path" redirects output
                // to a new file, and "/adm name" sets DefaultAdmin. Unknown arguments are ignored,
                // and an option at the end with no value is skipped.
                for (var i = 1; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "/o":
                            i++;
                            if (i >= args.Length)
                                continue;
                            writer = new StreamWriter(args[i]);
                            needClose = true;
                            break;
                        case "/adm":
                            i++;
                            if (i < args.Length)
                                settings.DefaultAdmin = args[i];
                            break;
                    }
                }

                // A blank line is written after each generator's output.
                foreach (var generator in generators.OrderBy(gen => gen.Order))
                {
                    generator.Generate(writer, settings);
                    writer.WriteLine();
                }
            }
            finally
            {
                // Only a file writer opened by "/o" is disposed; Console.Out is left open.
                if (needClose)
                    writer.Dispose();
            }
        }
    }
}
