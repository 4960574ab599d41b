using System;
using JetBrains.Annotations;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        [CanBeNull]
        CachedDocument? _Id;
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            _Id = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.CacheWindowHandle);
        }
        /// <summary>
        /// If the cached document is outdated or applicationInfo.WindowHandle changed, return null
        /// </summary>
        [CanBeNull]
        public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            var id = _Id;
            if (id == null)
                return null;

            if (_Id.IsCurrentFor(applicationInfo))
                return _Id.Document;

            _Id = null;
            _retryCount = 0;
            return null;

        }
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                _Id = null;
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
                return base.IsUpToDate() && applicationInfo.WindowHandle.Equals(CachedWindowHandle) && base.IsMatch(applicationInfo);
            }

        }
    }
}
