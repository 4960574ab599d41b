// Stand-in for the host's plug-in surface: the [Plugin] attribute, the plug-in context and the tiny container.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    public class PluginSpec
    {
        public PluginSpec(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PluginContext
    {
        public PluginSpec Spec { get; set; }
        public string AssemblyDir { get; set; }
        public string ContentDir { get; set; }
    }

    public interface IServiceRegistry
    {
        void RegisterInstance<T>() where T : class;
        void RegisterInstance<T>(T instance);
    }

    /// <summary>The host's container: registrations by type, constructor injection from them.</summary>
    public class ServiceContainer : IServiceRegistry, IObjectBuilder, IServiceLocator
    {
        private readonly Dictionary<Type, List<Lazy<object>>> registrations = new Dictionary<Type, List<Lazy<object>>>();

        public ServiceContainer()
        {
            RegisterInstance<IServiceRegistry>(this);
            RegisterInstance<IObjectBuilder>(this);
            RegisterInstance<IServiceLocator>(this);
        }

        public void RegisterInstance<T>() where T : class
        {
            Add(typeof(T), new Lazy<object>(() => Build(typeof(T))));
        }

        public void RegisterInstance<T>(T instance)
        {
            Add(typeof(T), new Lazy<object>(() => instance));
        }

        private void Add(Type type, Lazy<object> registration)
        {
            lock (registrations)
            {
                if (!registrations.TryGetValue(type, out var list))
                    registrations[type] = list = new List<Lazy<object>>();
                list.Add(registration);
            }
        }

        public T GetInstance<T>()
        {
            return (T)GetInstance(typeof(T));
        }

        public IEnumerable<T> GetAllInstances<T>()
        {
            List<Lazy<object>> list;
            lock (registrations)
                list = registrations.TryGetValue(typeof(T), out var found) ? found.ToList() : new List<Lazy<object>>();
            return list.Select(r => (T)r.Value).ToArray();
        }

        public T Build<T>()
        {
            return (T)Build(typeof(T));
        }

        private object GetInstance(Type type)
        {
            Lazy<object> registration = null;
            lock (registrations)
            {
                if (registrations.TryGetValue(type, out var list))
                    registration = list[list.Count - 1];
            }
            return registration != null ? registration.Value : Build(type);
        }

        private bool CanSupply(Type type, object[] extras)
        {
            lock (registrations)
            {
                if (registrations.ContainsKey(type) || extras.Any(type.IsInstanceOfType))
                    return true;
            }
            return type.IsClass && !type.IsAbstract && type != typeof(string) && !type.IsArray
                   && type.GetConstructors().Any(c => c.GetParameters().Length == 0);
        }

        /// <summary>Builds a class through the public constructor with the most parameters that can all be supplied.</summary>
        public object Build(Type type, params object[] extras)
        {
            var constructor = type.GetConstructors()
                .Where(c => c.GetParameters().All(p => CanSupply(p.ParameterType, extras)))
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault();
            if (constructor == null)
                throw new InvalidOperationException($"No constructor of {type.FullName} can be supplied.");
            var arguments = constructor.GetParameters()
                .Select(p => extras.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? GetInstance(p.ParameterType))
                .ToArray();
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }
}

namespace Finkit.ManicTime.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}
