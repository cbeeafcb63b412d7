// Stand-in for WebActivatorEx, written from this project's callers (003_Flower App_Start/NinjectWebCommon.cs):
// the two assembly attributes, and the start-up hook that calls the methods they name.
using System;
using System.Linq;
using System.Reflection;
using System.Web.Compilation;

[assembly: System.Web.PreApplicationStartMethod(typeof(WebActivatorEx.ActivationManager), "Run")]

namespace WebActivatorEx
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public abstract class BaseActivationMethodAttribute : Attribute
    {
        protected BaseActivationMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; private set; }
        public string MethodName { get; private set; }

        public void InvokeMethod()
        {
            Type.GetMethod(MethodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, null);
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : BaseActivationMethodAttribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName) : base(type, methodName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ApplicationShutdownMethodAttribute : BaseActivationMethodAttribute
    {
        public ApplicationShutdownMethodAttribute(Type type, string methodName) : base(type, methodName) { }
    }

    public static class ActivationManager
    {
        // Called by ASP.NET before Application_Start: runs every PreApplicationStartMethod of the site's
        // assemblies and the ApplicationShutdownMethods when the application's domain unloads.
        public static void Run()
        {
            var assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>().ToList();
            Invoke<PreApplicationStartMethodAttribute>(assemblies);
            // Shutdown methods run on domain unload in this stub, whereas WebActivatorEx runs them
            // from an HTTP module it registers at start-up.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => Invoke<ApplicationShutdownMethodAttribute>(assemblies);
        }

        private static void Invoke<T>(System.Collections.Generic.IEnumerable<Assembly> assemblies) where T : BaseActivationMethodAttribute
        {
            foreach (var assembly in assemblies)
                foreach (T attribute in assembly.GetCustomAttributes(typeof(T), false))
                    attribute.InvokeMethod();
        }
    }
}
