// Stand-in for the host's settings: held in memory with the data folder; subscribers are called on each change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string dataDir;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(string profile = null, bool refresh = false)
        {
            lock (values)
                return new Snapshot(dataDir, new Dictionary<string, string>(values));
        }

        public void Set(string key, string value)
        {
            Action<IGlobalAppSettingsSnapshot>[] toCall;
            lock (values)
            {
                values[key] = value;
                toCall = subscribers.ToArray();
            }
            var snapshot = GetSnapshot();
            foreach (var subscriber in toCall)
                subscriber(snapshot);
        }

        /// <summary>Calls the callback on each change; an exception it throws does not reach the caller of Set.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception e)
                {
                    Logging.ApplicationLog.WriteError(e);
                }
            };
            lock (values)
                subscribers.Add(safe);
            return new Subscription(() =>
            {
                lock (values)
                    subscribers.Remove(safe);
            });
        }

        private class Subscription : IDisposable
        {
            private readonly Action dispose;

            public Subscription(Action dispose)
            {
                this.dispose = dispose;
            }

            public void Dispose()
            {
                dispose();
            }
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly string dataDir;
            private readonly Dictionary<string, string> values;

            public Snapshot(string dataDir, Dictionary<string, string> values)
            {
                this.dataDir = dataDir;
                this.values = values;
            }

            public T Get<T>(string key)
            {
                return values.TryGetValue(key, out var value)
                    ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, value)
                    : default;
            }

            public string DataDir()
            {
                return dataDir;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public static class ServiceConfigSettingsKeys
    {
        public const string CustomTitle_Enabled = "CustomTitle_Enabled";
    }
}
