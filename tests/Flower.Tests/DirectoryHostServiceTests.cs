/*
 * Starts the directory service from the configuration shipped with the host and checks that a WCF
 * client can save a folder and read it back with the same id. Host derives from
 * MarshalByRefObject, so ProgramDomain.Run calls it by reference with the service's exe config,
 * and only the string array comes back.
 */
namespace Flower.Tests
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using Flower.Directory.Host.Service;
    using Flower.Services;
    using Flower.Services.Clients;
    using Flower.Services.Data;
    using Spring.Context.Support;
    using Xunit;

    public class DirectoryHostServiceTests
    {
        public class Host : MarshalByRefObject
        {
            public string[] SaveAndGet()
            {
                var context = new XmlApplicationContext(Path.Combine(ProgramDomain.BinDir, "Flower.Directory.Host.Service.config"));
                var service = (DirectoryService)context.GetObject("service");
                // The service is started here and stopped in finally, so its listener is closed
                // even when the client calls fail.
                service.DoStart();
                try
                {
                    // The client must use the address the shipped configuration listens on.
                    var directory = new WcfClientFactory<IDirectory>().Create(new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8191/Directory");
                    var id = directory.Save("/", new Folder { Name = "Test" });
                    var folder = directory.Get("/Test");
                    return new[] { id, folder.Id, folder.Name };
                }
                finally
                {
                    service.DoStop();
                }
            }
        }

        [Fact]
        public void DirectoryServiceFromShippedConfigServesSaveAndGet()
        {
            ProgramDomain.Run<Host>("Flower.Directory.Host.Service.exe.config", host =>
            {
                var result = host.SaveAndGet();
                Assert.Equal(result[0], result[1]);
                Assert.Equal("Test", result[2]);
            });
        }
    }
}
