/*
 * Registers the Google calendar timeline with the host while the plug-in is constructed. It
 * registers one GoogleCalendarService rooted in the plug-in's content folder, the importer, the
 * timeline type and its timeline and entity factories, the day-view loader, the activity fetcher,
 * the source type offered when adding timelines, and the factory for the add wizard's view model.
 * The names shown for the type and source are resolved through the translator each time they are
 * asked for, not once here.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// All registration happens in the constructor, whose parameters the host supplies.
    /// </summary>
    [Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        /// <summary>
        /// The source and timeline type share one name, and each registration below is keyed by it.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarLoaderPlugin(
            IServiceLocator serviceLocator,
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder,
            PluginContext pluginContext,
            IServiceRegistry serviceRegistry)
        {
            // One service instance for all timelines; it keeps tokens per key under the content
            // folder.
            GoogleCalendarService googleCalendarService = new GoogleCalendarService(pluginContext.ContentDir);
            serviceRegistry.RegisterInstance(googleCalendarService);
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();
            GoogleCalendarDayViewLoader dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

            // The type allows no multiple instances, so it is registered for a single timeline.
            TimelineType timelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances(false);
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline gets these fixed initial arguments, and the last lambda takes its
            // display name from the type's default.
            timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(
                TimelineTypeName,
                () => new GoogleCalendarTimeline(
                    timelineType,
                    "user01",
                    "#734200",
                    tl => tl.TimelineType.GetDefaultDisplayName()));

            // Entities of this timeline type are SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                TimelineTypeName,
                () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), DataTables.GetInt32(4)).WithHelpTopic(WebTopics.HelpAddGoogleTimeline).WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.GoogleCalendar;component/Resources/google-material.png").WithGetDescription(() => translator.GetTranslation(NameTranslationKey)));
            // Each request for the add wizard gets its view model from the service locator.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, () => serviceLocator.GetInstance<Wizard.AddGoogleCalendarTimelineViewModel>());
        }
    }
}
