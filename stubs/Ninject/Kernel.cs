// Stand-in for Ninject, written from this project's callers (003_Flower App_Start/NinjectWebCommon.cs):
// Bind<T>().To<TImpl>() / .ToMethod(..), and resolution of bound types and of concrete classes
// (the controllers) through their constructors.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ninject
{
    public interface IContext
    {
    }

    public interface IBindingToSyntax<T>
    {
        void To<TImplementation>() where TImplementation : T;
        void ToMethod(Func<IContext, T> method);
    }

    public interface IKernel : IDisposable
    {
        IBindingToSyntax<T> Bind<T>();

        /// <summary>Resolves a bound type or a concrete class; null when neither.</summary>
        object TryGet(Type service);
    }

    public class StandardKernel : IKernel, IContext
    {
        private readonly Dictionary<Type, Func<IContext, object>> _bindings = new Dictionary<Type, Func<IContext, object>>();

        public IBindingToSyntax<T> Bind<T>()
        {
            return new BindingSyntax<T>(this);
        }

        public object TryGet(Type service)
        {
            Func<IContext, object> provider;
            lock (_bindings)
                _bindings.TryGetValue(service, out provider);
            if (provider != null)
                return provider(this);
            return Create(service);
        }

        private object Create(Type type)
        {
            if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters || type == typeof(string))
                return null;
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var args = ctor.GetParameters().Select(p => TryGet(p.ParameterType)).ToArray();
                if (args.All(a => a != null))
                    return ctor.Invoke(args);
            }
            return null;
        }

        public void Dispose()
        {
            lock (_bindings)
                _bindings.Clear();
        }

        private class BindingSyntax<T> : IBindingToSyntax<T>
        {
            private readonly StandardKernel _kernel;

            public BindingSyntax(StandardKernel kernel)
            {
                _kernel = kernel;
            }

            public void To<TImplementation>() where TImplementation : T
            {
                Add(ctx => _kernel.Create(typeof(TImplementation)));
            }

            public void ToMethod(Func<IContext, T> method)
            {
                Add(ctx => method(ctx));
            }

            private void Add(Func<IContext, object> provider)
            {
                // A second binding for the same type replaces the first here; Ninject keeps both,
                // and resolving a single instance of such a type then fails as ambiguous.
                lock (_kernel._bindings)
                    _kernel._bindings[typeof(T)] = provider;
            }
        }
    }
}
