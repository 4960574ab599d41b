// Stand-in for the host services the calendar parts use: translation, help topics, commands, the clock,
// colours, dates and day-start shift, JSON settings, saving timelines and the password protection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
    }

    /// <summary>The host's table of numbers: the stand-in answers the index itself.</summary>
    public static class DataTables
    {
        public static int GetInt32(int index) => index;
    }

    public static class GuidBasedLocalizationIds
    {
        public const string PluginResources = "PluginResources";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Translations: the stand-in answers the key itself.</summary>
    public class Translation : Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.ITranslator
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;

        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action execute;
        private bool canExecute = true;

        public DelegateCommand(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter = null)
        {
            if (CanExecute)
                execute();
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's password protection.</summary>
    public interface IPE
    {
        string Decrypt(string protectedText);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static Func<DateTime> Now = () => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.Json
{
    public static class JsonSettings
    {
        public static JsonSerializerSettings Default { get; } = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines to the host; the stand-in answers each with a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref lastTimestamp);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue)
        {
            return (red << 16) | (green << 8) | blue;
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class ViewHelper
    {
        /// <summary>Shows an error to the user: the stand-in logs it.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                Logging.ApplicationLog.WriteError(error);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value)
        {
            return value.ToString("o", CultureInfo.InvariantCulture);
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => action());
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShift
{
    /// <summary>The host's dates are day numbers; a day starts at midnight plus the day-start shift.</summary>
    public static class DayStartShiftExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        public static TimeSpan GetDayStartShiftAsTimeSpan(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;
        }

        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift)
        {
            return new DateTime(date * TimeSpan.TicksPerDay) + dayStartShift;
        }

        public static int AsStartDate(this DateTime time, TimeSpan dayStartShift)
        {
            return DateTimeHelper.FromUnshiftedDateTime(time - dayStartShift);
        }

        /// <summary>The time without the day-start shift: a day's start becomes its midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift)
        {
            return time - dayStartShift;
        }
    }

    public static class DateTimeHelper
    {
        public static int FromUnshiftedDateTime(DateTime time)
        {
            return (int)(time.Date.Ticks / TimeSpan.TicksPerDay);
        }
    }
}
