/*
 * Wires Ninject dependency injection into the ASP.NET application: WebActivatorEx runs Start
 * before the application starts and Stop at shutdown. Start registers the per-request and Ninject
 * HTTP modules, then hands CreateKernel to the shared bootstrapper, which builds the kernel.
 * RegisterServices maps the repository interfaces to their concrete classes, so Ninject can supply
 * them to controllers that take those interfaces in their constructors.
 */
using System;
using System.Web;

using Microsoft.Web.Infrastructure.DynamicModuleHelper;

using Ninject;
using Ninject.Web.Common;
using Flower.Models;

[assembly: WebActivatorEx.PreApplicationStartMethod(typeof(Flower.App_Start.NinjectWebCommon), "Start")]
[assembly: WebActivatorEx.ApplicationShutdownMethodAttribute(typeof(Flower.App_Start.NinjectWebCommon), "Stop")]

namespace Flower.App_Start
{
    public static class NinjectWebCommon 
    {
        /// <summary>
        /// One bootstrapper is shared by Start and Stop, so shutdown releases the same kernel that
        /// Start created.
        /// </summary>
        private static readonly Bootstrapper bootstrapper = new Bootstrapper();

        /// <summary>
        /// Starts the application
        /// </summary>
        public static void Start() 
        {
            DynamicModuleUtility.RegisterModule(typeof(OnePerRequestHttpModule));
            DynamicModuleUtility.RegisterModule(typeof(NinjectHttpModule));
            bootstrapper.Initialize(CreateKernel);
        }
        
        /// <summary>
        /// Stops the application.
        /// </summary>
        public static void Stop()
        {
            bootstrapper.ShutDown();
        }
        
        /// <summary>
        /// Creates the kernel that will manage your application.
        /// </summary>
        /// <returns>The created kernel.</returns>
        private static IKernel CreateKernel()
        {
            var kernel = new StandardKernel();
            try
            {
                kernel.Bind<Func<IKernel>>().ToMethod(ctx => () => new Bootstrapper().Kernel);
                kernel.Bind<IHttpModule>().To<HttpApplicationInitializationHttpModule>();

                RegisterServices(kernel);
                return kernel;
            }
            catch
            {
                // If any binding throws, the half-built kernel is disposed and the exception is
                // rethrown, so startup fails instead of running with a partial container.
                kernel.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Load your modules or register your services here!
        /// </summary>
        /// <param name="kernel">The kernel.</param>
        private static void RegisterServices(IKernel kernel)
        {
            kernel.Bind<IProduct>().To<ProductRepository>();
            kernel.Bind<ICustomer>().To<CustomerRepository>();
            kernel.Bind<IUser>().To<UserRepositry>();
        }        
    }
}
