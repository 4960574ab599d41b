/*
 * Keeps a Google Calendar timeline's settings in the base class's Properties dictionary under
 * fixed string keys. It exposes them as typed properties that read through
 * GetPropertyValueOrDefault and write straight into that dictionary.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    private const string GROUP_COLOR = "GroupColor";
    /// <summary>
    /// CalendarsToShow reads and writes under this key, despite the differing property name.
    /// </summary>
    private const string CALENDAR_TO_RETRIEVE = "CalendarsToRetrieve";

    public int GroupColor
    {
        get => GetPropertyValueOrDefault<int>(GROUP_COLOR);
        set => Properties[GROUP_COLOR] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(CALENDAR_TO_RETRIEVE);
        set => Properties[CALENDAR_TO_RETRIEVE] = value;
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
