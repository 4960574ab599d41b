/*
 * Holds at most one resolved document per instance, plus a retry counter for jump-list lookups. A
 * cached document is returned only while the base cache reports it up to date, it matches the
 * application, and the window handle equals the one captured at caching time. Otherwise the entry
 * is dropped and the counter reset to zero. Each counted retry also clears the cached document.
 */
using System;
using JetBrains.Annotations;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        [CanBeNull]
        CachedDocument? _cachedDocument;
        /// <summary>
        /// Reset only when a stale entry is cleared in GetOrClearFromCache; caching a document does
        /// not reset it.
        /// </summary>
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _cachedDocument = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.CacheWindowHandle);
        }
        /// <summary>
        /// If the cached document is outdated or applicationInfo.WindowHandle changed, return null
        /// </summary>
        [CanBeNull]
        public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (_cachedDocument == null)
                return null;

            if (_cachedDocument.IsCurrentFor(applicationInfo))
                return _cachedDocument.Document;

            _cachedDocument = null;
            _retryCount = 0;
            return null;

        }
        /// <summary>
        /// Starting from 0, four counted calls raise the counter to 1, 2, 3, 4, and only the fourth
        /// returns true. Passing false just reads the current state.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _cachedDocument = null;
                _retryCount++;
            }
            
            return _retryCount > 3;
        }

        internal class CachedDocument : DocumentCache

        {
            public nint CachedWindowHandle { get; set; }
            public CachedDocument(ApplicationInfo applicationInfo, DocumentInfo documentInfo, DocumentCacheOption option)
                : base(applicationInfo, documentInfo, option)
            {
                CachedWindowHandle = applicationInfo.WindowHandle;
            }
            public bool IsCurrentFor(ApplicationInfo applicationInfo)
            {
                // The freshness check runs first and short-circuits the handle and application
                // comparisons.
                return base.IsUpToDate() && applicationInfo.WindowHandle.Equals(CachedWindowHandle) && base.IsMatch(applicationInfo);
            }

        }
    }
}
