/*
 * Registers the Exchange Calendar timeline with the host when the plugin is constructed. The
 * constructor adds the Office 365 services to the service registry. It then declares a timeline
 * type and a source type under one shared name string. It also attaches the factories, activity
 * fetcher, day-view loader and add-timeline view model that the host looks up by that name. All
 * registration happens in the constructor, and the only thing the class keeps is the translator,
 * used for later display-name lookups.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[Plugin]
	public class ExchangeCalendarLoaderPlugin
	{
		private readonly ITranslator _translator;

		private const string ResourcesDisplayNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

		public ExchangeCalendarLoaderPlugin(
			IServiceLocator serviceLocator,
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			IObjectBuilder objectBuilder,
			PluginContext pluginContext,
			IServiceRegistry serviceRegistry)
		{
			serviceRegistry.RegisterInstance<Office365CalendarService>();
			serviceRegistry.RegisterInstance<Office365Authentication>();
			serviceRegistry.RegisterInstance<Office365Credentials>();
			// The display-name lambda reads the _translator field each time it runs, so it depends
			// on the assignment below having happened before the host asks for the name. More than
			// one timeline of this type may be added.
			var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => _translator.GetTranslation(ResourcesDisplayNameKey))
				.WithAllowMultipleInstances(true);
			timelineTypeRegistry.RegisterTimeline(timelineType);
			
			_translator = translator;
			// Each timeline of this type is created as an ExchangeCalendarTimeline whose default
			// display name comes from its timeline type.
			timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
				ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
					new ExchangeCalendarTimeline(timelineType,
						GuidBasedLocalizationIds.PluginResources, "ManicTime.Plugin.ExchangeCalendar.Name",
						timeline => timeline.TimelineType.GetDefaultDisplayName()));
			// Entities on these timelines are created as SingleGroupActivity instances.
			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

			sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
					() => _translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Name"), 7)
				.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
				.WithIcon32Path("ClientPlugins/Timelines/ExchangeCalendar/Images/icon32.ico")
				.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceType.Description")));
			sourceTypeRegistry.RegisterActivityFetcher(
				ExchangeCalendarLoaderPluginConstants.SourceTypeName,
				objectBuilder.Build<ExchangeCalendarActivityFetcher>());
			var dayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
			sourceTypeRegistry.RegisterDayViewLoader(
				ExchangeCalendarLoaderPluginConstants.SourceTypeName, dayViewLoader);
			// The add-timeline view model is resolved from the service locator each time the
			// factory runs.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
				ExchangeCalendarLoaderPluginConstants.SourceTypeName,
				serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);
		}
	}

	/// <summary>
	/// The source type and the timeline type share one name, which the registry calls above use to
	/// tie the source to its timeline.
	/// </summary>
	public class ExchangeCalendarLoaderPluginConstants
	{
		public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        
		public const string TimelineTypeName = SourceTypeName;
	}
}
