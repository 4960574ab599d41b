// Stand-in for the host's start-up: the container with the host's own services, and the loading of the parts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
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
            "ClientPlugins.Timelines.ExchangeCalendar",
            "ClientPlugins.Timelines.GoogleCalendar",
            "ClientPlugins.Timelines.OutlookCalendar",
            "Plugins.Acrobat", "Plugins.AutoCAD", "Plugins.CustomTitle", "Plugins.AutoDeskInventor",
            "Plugins", "Plugins.Socket", "Plugins.Visio"
        };

        /// <summary>The stand-in applications that run beside the host (see MarshalEx).</summary>
        public static readonly string[] StandInApplicationNames = { "Outlook.StandIn" };

        private readonly List<object> plugins = new List<object>();

        public ServiceContainer Container { get; } = new ServiceContainer();
        public string DataDir { get; }

        public HostRuntime(string dataDir)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            Settings = new GlobalAppSettings(dataDir);
            Container.RegisterInstance(Settings);
            Container.RegisterInstance<ITimelineTypeRegistry>(Timelines);
            Container.RegisterInstance<ISourceTypeRegistry>(Timelines);
            Container.RegisterInstance<ITimelineFactory>(Timelines);
            Container.RegisterInstance<ITimelineEntityFactory>(Timelines);
            Container.RegisterInstance<ITranslator>(Translation.Current);
            Container.RegisterInstance(new TimelinesMessageClient());
            Container.RegisterInstance<IPE>(new PlainPasswords());
        }

        public TimelineRegistries Timelines { get; } = new TimelineRegistries();

        public GlobalAppSettings Settings { get; }

        public IReadOnlyList<object> Plugins => plugins;

        /// <summary>Builds every public [Plugin] class of the parts through the container, each with its own context.</summary>
        public void LoadParts(IEnumerable<string> assemblyNames = null)
        {
            foreach (var name in StandInApplicationNames)
                TryLoad(name);
            foreach (var name in assemblyNames ?? PartAssemblyNames)
            {
                var assembly = TryLoad(name);
                if (assembly == null)
                    continue;
                foreach (var type in LoadableTypes(assembly).Where(t => t.IsPublic && t.GetCustomAttribute<PluginAttribute>() != null))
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

        private static Assembly TryLoad(string name)
        {
            try
            {
                return Assembly.Load(new AssemblyName(name));
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }

        /// <summary>The types of an assembly that load here (those built on WPF types do not).</summary>
        public static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }

        public DocumentTracker CreateDocumentTracker()
        {
            return new DocumentTracker(Container.GetAllInstances<IDocumentRetreiver>(), Container.GetAllInstances<IApplicationStatusProvider>());
        }

        /// <summary>The host's day view: a timeline's activities from the day view loader of its source type.</summary>
        public Activity[] LoadDay(Timeline timeline, DateTime day)
        {
            var shift = Settings.GetSnapshot().GetDayStartShiftAsTimeSpan();
            int date = DateTimeHelper.FromUnshiftedDateTime(day);
            var loaded = new TaskCompletionSource<Activity[]>();
            Timelines.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
                date.AsStartDateTime(shift), (date + 1).AsStartDateTime(shift), (results, error) =>
                {
                    if (error != null)
                        loaded.TrySetException(error);
                    else
                        loaded.TrySetResult(results[timeline].Activities);
                });
            return loaded.Task.GetAwaiter().GetResult();
        }

        /// <summary>The host's activity search: a timeline's activities from the activity fetcher of its source type.</summary>
        public Activity[] Fetch(Timeline timeline, DateTime from, DateTime to)
        {
            return Timelines.ActivityFetchers[timeline.SourceTypeName]
                .Enumerate(timeline, DateTimeHelper.FromUnshiftedDateTime(from), DateTimeHelper.FromUnshiftedDateTime(to), null, false)
                .ToArray();
        }

        /// <summary>The host's password protection: the stand-in keeps passwords as they are.</summary>
        private class PlainPasswords : IPE
        {
            public string Decrypt(string protectedText) => protectedText;
        }

        public void Dispose()
        {
            foreach (var plugin in plugins.OfType<IDisposable>())
                plugin.Dispose();
        }
    }
}
