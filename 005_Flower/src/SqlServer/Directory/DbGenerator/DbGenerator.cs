/*
 * Produces a SQL script on the console or in a file by running one named set of generators in
 * ascending Order. The first argument picks the set from Generators, and later arguments fill a
 * Settings object and choose the output. Each generator then writes its part to the shared writer
 * with the same Settings, followed by a blank line.
 */
using Flower.SqlServer.Directory.DbGenerator.Generators;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flower.SqlServer.Directory.DbGenerator
{
    class Program
    {
        public const string ScriptsNamespace = "Flower.SqlServer.Directory.DbGenerator.Scripts";

        /// <summary>
        /// Tables and Script(1, "Types") both have Order 1; OrderBy is stable, so Tables stays
        /// ahead of Types as listed here.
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
			new Init(),
        };

        /// <summary>
        /// Keys are the exact strings accepted as the first command-line argument.
        /// </summary>
        private static readonly Dictionary<string, IEnumerable<IGenerator>> Generators
            = new Dictionary<string, IEnumerable<IGenerator>>
            {
                { "v0.1", Version0_1 },
            };

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: flwsqlgen <generators> <options>");

                return;
            }

            IEnumerable<IGenerator> scriptVersion;

            if (!Generators.TryGetValue(args[0], out scriptVersion))
            {
                Console.WriteLine("Unknown script version {0}.", args[0]);

                return;
            }

            var settings = new Settings();

            TextWriter writer = Console.Out;
            bool closeWriter = false;

            try
            {
                // Options start after the version key. Unrecognised ones are skipped, and an
                // option given last without its value is ignored because the bounds check fails.
                for (int i = 1; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "/o":
                            i++;

                            if (i < args.Length)
                            {
                                writer = new StreamWriter(args[i]);
                                closeWriter = true;
                            }

                            break;
                        case "/adm":
                            i++;

                            if (i < args.Length)
                                settings.DefaultAdmin = args[i];

                            break;
                    }
                }

                // Generation starts only after all options are read, so the writer and admin name
                // are fixed before any output.
                foreach (var generator in scriptVersion.OrderBy(gen => gen.Order))
                {
                    generator.Generate(writer, settings);
                    writer.WriteLine();
                }
            }
            finally
            {
                // Console.Out is left open; only a file opened by /o is disposed.
                if (closeWriter)
                    writer.Dispose();
            }
        }
    }

    internal class Settings
    {
        public Settings()
        {
            // Tables reads these values and writes them into the table script, so the defaults
            // appear there as "1" and "1".
            EntryIdStart = 1;
            EntryIdStep = 1;
            DefaultAdmin = String.Empty;
        }

        public int EntryIdStart { get; set; }

        public int EntryIdStep { get; set; }

        public string DefaultAdmin { get; set; }
    }
}
