/*
 * Process entry point: loads a Spring context from Flower.Services.Host.config beside the
 * executable, takes its "service" object, and either hands it to the Windows service controller
 * or, with /debug, starts it directly and blocks the main thread.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using Flower.Logging;
using Spring.Context.Support;

namespace Flower.Services.Host
{
  internal static class Program
  {
    private static readonly Log Log;
    private static readonly ManualResetEventSlim Wait;

    private static bool _debugMode;

    private static void ParseArgs(string[] args)
    {
      foreach (var arg in args)
      {
        // Exact, case-sensitive match; any other argument is ignored.
        if (arg == "/debug")
        {
          _debugMode = true;
        }
      }
    }

    static Program()
    {
      Wait = new ManualResetEventSlim();
      // Makes relative paths resolve against the executable's folder, since a Windows service
      // otherwise starts in a different current directory.
      System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
      Log = LogManager.CreateLog("Main");
    }

    public static void Main(string[] args)
    {
      try
      {
        Log.Info("Starting the Flower hosting service...");

        ParseArgs(args);

        var ctx = new XmlApplicationContext(new[] { AppDomain.CurrentDomain.BaseDirectory + "\\Flower.Services.Host.config" });
        var service = (Service)ctx.GetObject("service");

        if (!_debugMode)
        {
          ServiceBase.Run(service);
        }
        else
        {
          Log.Info("Running the Flower services host in debug mode.");
          service.DoStart();
          Wait.Wait();
        }
      }
      catch (Exception e)
      {
        Log.Fatal("Failed to start the Flower hosting service.", e);
        // Flushes so the fatal entry is written before Main returns and the process ends.
        LogManager.Flush();
      }
    }
  }
}
