/*
 * Registers the calendar source and timeline types with the host registries when the plugin is
 * constructed. One timeline type is built and then shared: it is registered directly, and it is
 * captured by the timeline factory. The source type and the timeline type use the same key string,
 * so each registration lines up with the others. The registrations are: the source type with its
 * translated name, help topic, icon and description; the timeline; a timeline factory; an entity
 * factory; an activity fetcher; the add-timeline wizard view model factory; and a day view loader.
 * All of this happens in the constructor.
 */
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public partial class OutlookCalendarLoaderPlugin
    {
        /// <summary>
        /// Kept so the timeline type's name lambda can translate whenever it is called, not only
        /// during construction.
        /// </summary>
        readonly ITranslator translator;

        const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
        
        public const string SourceTypeName = "ManicTime/OutlookCalendar";

        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator,
                                           ITimelineTypeRegistry timelineTypeRegistry,
                                           ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder,
                                           PluginContext pluginContext)
        {
            this.translator = translator;
            // WithAllowMultipleInstances(false) marks this timeline type as single-instance, and
            // the same object is captured by the factory lambda below.
            var timelineType =
                new TimelineType(pluginContext.Spec, TimelineTypeName,
                                 () => this.translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances(false);
            // Built once here and registered last, so every day view request goes through this one
            // loader instance.
            var dayViewLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName,
                               () => translator.GetTranslation("ManicTime.TimelineSources.OutlookCalendar"),
                               100)
                    .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                    .WithIcon32Path("Resources/Logo_Outlook.png")
                    .WithGetDescription(
                        () => translator.GetTranslation("ManicTime.TimelineSources.OutlookCalendar.Description")));
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Every timeline the factory creates shares the captured timelineType, and its display
            // name falls back to that type's default name.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                                                         () => new OutlookCalendarTimeline(timelineType, TimelineTypeName,
                                                                                           GenericTypeName,
                                                                                           timeline =>
                                                                                           timeline.TimelineType
                                                                                               .GetDefaultDisplayName()));
            // Each entity of this timeline is created as a SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName,
                                                       objectBuilder.Build<OutlookCalendarActivityFetcher>());
            // The view model is resolved from the service locator each time the factory runs, not
            // when the plugin is constructed.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName,
                                                                   () =>
                                                                   serviceLocator
                                                                       .GetInstance
                                                                       <AddOutlookCalendarSourceTimelineViewModel>());
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);
        }
    }
}
