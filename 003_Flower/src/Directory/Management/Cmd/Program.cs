/*
 * Runs JavaScript against a directory service, either executing the script files named on the
 * command line or evaluating lines typed at a prompt. Main splits the arguments into script paths
 * and script arguments. It then sets up an engine with the globals $args, $dir (a DirectoryObject
 * over a WCF client built from the "Directory" endpoint) and exit, which clears the shared _run
 * flag. Each script file and each interactive line runs in its own ReadCommitted transaction scope
 * with a one-hour timeout. Per-item catches mean a failing file or line is reported on standard
 * error and the next one still runs.
 */
using System;
using System.Collections.Generic;
using System.Transactions;
using Flower.Directory.Management.Scripting;
using Flower.Directory.Scripting;
using Flower.Logging;
using Flower.Services;
using Flower.Services.Clients;
using Jurassic;
using Jurassic.Library;
using System.IO;

namespace Flower.Directory.Management.Cmd
{
    public class Program
    {
        /// <summary>
        /// Read only by the interactive loop; the exit() global sets it to false, so in file mode
        /// it does not stop the remaining files.
        /// </summary>
        private static bool _run = true;

        public static void Main(string[] procArgs)
        {
            try
            {
                string[] scripts, args;
                // For "a.js b.js / x y", scripts becomes [a.js, b.js] and args becomes [x, y];
                // with no "/", args is empty.
                ParseArgs(procArgs, out scripts, out args);

                var engine = Flower.Directory.Management.Scripting.Setup.InitEngine(Flower.Directory.Scripting.Setup.CreateEngine());
                // Scripts see the arguments after "/" as a JavaScript array in $args.
                ArrayInstance arguments = engine.Array.Construct(args);
                engine.SetGlobalValue("$args", arguments);
                engine.SetGlobalValue("$dir",
                    new DirectoryObject(engine, new WcfClientFactory<IDirectory>().Create("Directory")));
                engine.SetGlobalFunction("exit", new Action(delegate { _run = false; }));

                if (scripts.Length == 0)
                    RunInteractively(engine);
                else
                {
                    foreach (var scriptPath in scripts)
                    {
                        try
                        {
                            TransactionHelper.Scope(IsolationLevel.ReadCommitted, TimeSpan.FromHours(1),
                                delegate
                                {
                                    engine.ExecuteFile(scriptPath);
                                });
                        }
                        catch (Exception e)
                        {
                            LogManager.Flush();
                            Console.Error.WriteLine("Error:");
                            Console.Error.WriteLine(e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error:");
                Console.Error.WriteLine(e);
            }

            // Mono waits with no time limit for its idle pool threads when Main returns, and one
            // of them now and then sleeps on for up to a minute; Exit ends the process now.
            Environment.Exit(0);
        }

        private static void ParseArgs(string[] procArgs, out string[] scripts, out string[] args)
        {
            var scriptPaths = new List<string>();
            var scriptArgs = new List<string>();
            var target = scriptPaths;

            foreach (var procArg in procArgs)
            {
                // Every "/" is skipped and never stored, and after the first one all further
                // tokens go to the script arguments.
                if (procArg == "/")
                {
                    target = scriptArgs;
                    continue;
                }

                target.Add(procArg);
            }

            scripts = scriptPaths.ToArray();
            args = scriptArgs.ToArray();
        }

        private static void RunInteractively(ScriptEngine scriptEngine)
        {
            Console.CursorVisible = true;

            while (_run)
            {
                try
                {
                    // $wd is evaluated anew for each prompt, so a change made by the previous line
                    // shows up in the next prompt.
                    Console.Write(scriptEngine.Evaluate<string>("$wd") + ">");
                    string line = Console.ReadLine();
                    // The input ended without exit(): there is nothing more to run.
                    if (line == null)
                        break;

                    object ret = TransactionHelper.Scope<object>(IsolationLevel.ReadCommitted, TimeSpan.FromHours(1),
                        delegate
                        {
                            return scriptEngine.Evaluate(line);
                        });

                    LogManager.Flush();

                    // Checking _run keeps the result of the line that called exit() from being
                    // printed, and null or undefined results print nothing.
                    if (_run && ret != null && !(ret is Jurassic.Undefined))
                    {
                        Printer.Print(Console.Out, ret, true);
                    }
                }
                catch (System.ServiceModel.FaultException<DirectoryFault> exception)
                {
                    LogManager.Flush();
                    Console.Error.WriteLine("Error:");
                    // Directory faults, IO errors and script errors show only their message, while
                    // any other exception prints in full.
                    Console.Error.WriteLine(exception.Message);
                }
                catch (IOException exception)
                {
                    LogManager.Flush();
                    Console.Error.WriteLine(exception.Message);
                }
                catch (Jurassic.JavaScriptException exception)
                {
                    LogManager.Flush();
                    Console.Error.WriteLine(exception.Message);
                }
                catch (Exception exception)
                {
                    LogManager.Flush();
                    Console.Error.WriteLine("Error:");
                    Console.Error.WriteLine(exception);
                }
            }
        }
    }
}
