// Stand-in for the host's timeline side: timelines, their entities, the registries the plug-ins fill,
// the wizard base and the host services the calendar parts use.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public PluginSpec Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName()
        {
            return getDisplayName();
        }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; }
        public long Timestamp { get; set; }

        /// <summary>The property as T; a value of another type (as from JSON) is converted.</summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string typeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Group Group { get; set; }
        public string AdditionalData { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string sourceTypeName);
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline)
        {
            AddedTimelines.Add(timeline);
        }

        public void UpdateTimeline(Timeline timeline)
        {
            UpdatedTimelines.Add(timeline);
        }
    }

    /// <summary>A page of the host's add-timeline wizard.</summary>
    public abstract class WizardModel<T> : INotifyPropertyChanged where T : new()
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public T State { get; set; } = new T();
        public object WindowHost { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }

        public abstract bool IsLastPage { get; }

        public abstract WizardModel<T> GetNextPage();

        public virtual Task<bool> CanMoveToNextPage()
        {
            return Task.FromResult(true);
        }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public void Cancel()
        {
            OnCancel();
        }

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons buttons)
        {
            CloseRequested?.Invoke(buttons);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        private readonly Func<string> getName;

        public SourceType(string name, Func<string> getName, int order)
        {
            Name = name;
            this.getName = getName;
            Order = order;
        }

        public string Name { get; }
        public int Order { get; }
        public string DisplayName => getName();
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }
}

namespace HostStandIn
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Plugins;

    /// <summary>The host's registries of timeline and source types, keyed by type name.</summary>
    public class TimelineRegistries : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
        public Dictionary<string, List<Func<object>>> EntityFactories { get; } = new Dictionary<string, List<Func<object>>>();
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string typeName, Func<T> factory) where T : Timeline => TimelineFactories[typeName] = factory;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory)
        {
            if (!EntityFactories.TryGetValue(typeName, out var list))
                EntityFactories[typeName] = list = new List<Func<object>>();
            list.Add(() => factory());
        }

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) => WizardFactories[sourceTypeName] = factory;

        public Timeline Create(string typeName, string sourceTypeName)
        {
            return TimelineFactories.TryGetValue(typeName, out var factory) ? factory() : null;
        }

        /// <summary>An entity from the factory registered for the timeline's type that makes a T, else a new T.</summary>
        public T Create<T>(Timeline timeline)
        {
            if (EntityFactories.TryGetValue(timeline.TimelineType.TypeName, out var factories))
            {
                foreach (var factory in factories)
                {
                    if (factory() is T entity)
                        return entity;
                }
            }
            return Activator.CreateInstance<T>();
        }
    }
}
