namespace Flower.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Flower.Services;
    using Flower.Services.Clients;
    using Flower.Services.Data;
    using Flower.Services.Host;
    using Spring.Context.Support;
    using Xunit;

    /// <summary>
    /// Runs a program's code in an app domain whose configuration file is the program's shipped
    /// exe.config (copied beside the tests with the program), as the program itself would read it.
    /// </summary>
    internal static class ProgramDomain
    {
        public static readonly string BinDir = Path.GetDirectoryName(new Uri(typeof(ProgramDomain).Assembly.CodeBase).LocalPath);

        public static void Run<T>(string exeConfig, Action<T> test) where T : MarshalByRefObject
        {
            var domain = AppDomain.CreateDomain(exeConfig, null,
                new AppDomainSetup { ApplicationBase = BinDir, ConfigurationFile = Path.Combine(BinDir, exeConfig) });
            try
            {
                test((T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }

    public class ServicesHostTests
    {
        public class Host : MarshalByRefObject
        {
            private static Service StartService(out IDirectory directory)
            {
                var context = new XmlApplicationContext(Path.Combine(ProgramDomain.BinDir, "Flower.Services.Host.config"));
                var service = (Service)context.GetObject("service");
                directory = (IDirectory)context.GetObject("directory");
                service.DoStart();
                return service;
            }

            public string[] SaveGetAndRunScript()
            {
                IDirectory hosted;
                var service = StartService(out hosted);
                try
                {
                    var directory = new WcfClientFactory<IDirectory>().Create("Directory");
                    var id = directory.Save("/", new Folder { Name = "Test" });
                    var folder = directory.Get("/Test");
                    var output = directory.ExecuteScript("$out.name = $dir.get($in.path).name;",
                        new List<ScriptParameter> { new StringScriptParameter { Name = "path", Value = "/Test" } });
                    return new[] { id, folder.Id, hosted.Get("/Test").Id, folder.Name, ((StringScriptParameter)output.Single(p => p.Name == "name")).Value };
                }
                finally
                {
                    service.DoStop();
                }
            }

            public bool StopAfterFailedStart()
            {
                IDirectory hosted;
                var first = StartService(out hosted);
                try
                {
                    // The second host finds the directory's address taken, so its directory host fails to open.
                    var second = StartService(out _);
                    second.DoStop();
                    return new WcfClientFactory<IDirectory>().Create("Directory").Save("/", new Folder { Name = "Test" }) == hosted.Get("/Test").Id;
                }
                finally
                {
                    first.DoStop();
                }
            }
        }

        [Fact]
        public void HostFromShippedConfigServesTheDirectory()
        {
            ProgramDomain.Run<Host>("Flower.Services.Host.exe.config", host =>
            {
                var result = host.SaveGetAndRunScript();
                Assert.Equal(result[0], result[1]);
                Assert.Equal(result[0], result[2]);
                Assert.Equal("Test", result[3]);
                Assert.Equal("Test", result[4]);
            });
        }

        [Fact]
        public void StopWorksAfterAServiceFailedToStart()
        {
            ProgramDomain.Run<Host>("Flower.Services.Host.exe.config", host => Assert.True(host.StopAfterFailedStart()));
        }
    }
}
