/*
 * Adds the generic calendar type name constant to the Outlook calendar plug-in class.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public partial class OutlookCalendarLoaderPlugin
    {
        public const string GenericTypeName = "ManicTime/Calendar";
    }
}
