// Stand-in for the host's shared helpers: the log, the LRU cache and URL parsing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            var cause = exception.GetBaseException();
            Console.Error.WriteLine($"error: {exception.GetType().Name}: {exception.Message}"
                                    + (cause != exception ? $" ({cause.Message})" : ""));
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Console.Error.WriteLine("info: " + string.Format(format, args));
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>Keeps at most maxCount entries (least recently used go first), each for at most maxAge since it was set.</summary>
    public class LruCache<TKey, TValue> where TValue : class
    {
        private readonly int? maxCount;
        private readonly TimeSpan? maxAge;
        private readonly Dictionary<TKey, (TValue Value, DateTime SetUtc, long Used)> entries = new Dictionary<TKey, (TValue, DateTime, long)>();
        private long useCounter;

        public LruCache(int? maxCount, TimeSpan? maxAge)
        {
            this.maxCount = maxCount;
            this.maxAge = maxAge;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (entries)
                {
                    entries[key] = (value, DateTime.UtcNow, ++useCounter);
                    if (maxCount != null && entries.Count > maxCount)
                        entries.Remove(entries.OrderBy(e => e.Value.Used).First().Key);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return null;
            lock (entries)
            {
                if (!entries.TryGetValue(key, out var entry) || IsExpired(entry.SetUtc))
                    return null;
                entries[key] = (entry.Value, entry.SetUtc, ++useCounter);
                return entry.Value;
            }
        }

        public void RemoveExpired()
        {
            lock (entries)
            {
                foreach (var key in entries.Where(e => IsExpired(e.Value.SetUtc)).Select(e => e.Key).ToArray())
                    entries.Remove(key);
            }
        }

        private bool IsExpired(DateTime setUtc)
        {
            return maxAge != null && DateTime.UtcNow - setUtc > maxAge;
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UrlHelper
    {
        public static Uri ExtractUrl(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) ? uri : null;
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs an I/O action, trying again a few times while the file is in use.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
    }
}
