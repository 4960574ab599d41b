// Stand-in for the host's start-up: the container with the host's own services, and the loading of the parts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace HostStandIn
{
    public class HostRuntime : IDisposable
    {
        /// <summary>The assemblies of the parts, as the host finds them in its plug-in folder.</summary>
        public static readonly string[] PartAssemblyNames =
        {
            "Plugins.Acrobat", "Plugins.AutoCAD", "Plugins.CustomTitle", "Plugins.AutoDeskInventor",
            "Plugins", "Plugins.Socket", "Plugins.Visio"
        };

        private readonly List<object> plugins = new List<object>();

        public ServiceContainer Container { get; } = new ServiceContainer();
        public string DataDir { get; }

        public HostRuntime(string dataDir)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            Settings = new GlobalAppSettings(dataDir);
            Container.RegisterInstance(Settings);
        }

        public GlobalAppSettings Settings { get; }

        public IReadOnlyList<object> Plugins => plugins;

        /// <summary>Builds every public [Plugin] class of the parts through the container, each with its own context.</summary>
        public void LoadParts(IEnumerable<string> assemblyNames = null)
        {
            foreach (var name in assemblyNames ?? PartAssemblyNames)
            {
                Assembly assembly;
                try
                {
                    assembly = Assembly.Load(new AssemblyName(name));
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    continue;
                }
                foreach (var type in assembly.GetExportedTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                {
                    var context = new PluginContext
                    {
                        Spec = new PluginSpec(name),
                        AssemblyDir = Path.GetDirectoryName(assembly.Location),
                        ContentDir = Path.Combine(DataDir, "Plugins", name)
                    };
                    Directory.CreateDirectory(context.ContentDir);
                    try
                    {
                        plugins.Add(Container.Build(type, context));
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
        }

        public DocumentTracker CreateDocumentTracker()
        {
            return new DocumentTracker(Container.GetAllInstances<IDocumentRetreiver>(), Container.GetAllInstances<IApplicationStatusProvider>());
        }

        public void Dispose()
        {
            foreach (var plugin in plugins.OfType<IDisposable>())
                plugin.Dispose();
        }
    }
}
