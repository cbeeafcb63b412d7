// Stand-in for Ninject.Web.Common, written from this project's callers (003_Flower App_Start/NinjectWebCommon.cs).
// Bootstrapper.Initialize also hands the kernel to ASP.NET MVC as its dependency resolver, so that controllers
// get their constructor arguments (the job Ninject.MVC3 does beside Ninject.Web.Common).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Ninject.Web.Common
{
    public class Bootstrapper
    {
        private static IKernel kernelInstance;

        public IKernel Kernel
        {
            get { return kernelInstance; }
        }

        public void Initialize(Func<IKernel> createKernelCallback)
        {
            kernelInstance = createKernelCallback();
            DependencyResolver.SetResolver(new KernelDependencyResolver(kernelInstance));
        }

        public void ShutDown()
        {
            if (kernelInstance != null)
            {
                kernelInstance.Dispose();
                kernelInstance = null;
            }
        }

        private class KernelDependencyResolver : IDependencyResolver
        {
            private readonly IKernel _kernel;

            public KernelDependencyResolver(IKernel kernel)
            {
                _kernel = kernel;
            }

            public object GetService(Type serviceType)
            {
                return _kernel.TryGet(serviceType);
            }

            public IEnumerable<object> GetServices(Type serviceType)
            {
                var service = serviceType.IsInterface || serviceType.IsAbstract ? _kernel.TryGet(serviceType) : null;
                return service == null ? Enumerable.Empty<object>() : new[] { service };
            }
        }
    }

    /// <summary>Nothing is bound in request scope here, so there is nothing to release at the end of a request.</summary>
    public sealed class OnePerRequestHttpModule : IHttpModule
    {
        public void Init(HttpApplication context) { }
        public void Dispose() { }
    }

    /// <summary>Initializes the IHttpModules bound in the kernel.</summary>
    public sealed class NinjectHttpModule : IHttpModule
    {
        private IHttpModule _module;

        public void Init(HttpApplication context)
        {
            var kernel = new Bootstrapper().Kernel;
            _module = kernel == null ? null : kernel.TryGet(typeof(IHttpModule)) as IHttpModule;
            if (_module != null)
                _module.Init(context);
        }

        public void Dispose()
        {
            if (_module != null)
                _module.Dispose();
        }
    }

    /// <summary>The application has no members to inject.</summary>
    public sealed class HttpApplicationInitializationHttpModule : IHttpModule
    {
        public void Init(HttpApplication context) { }
        public void Dispose() { }
    }
}
