// Stand-in for the host's window tracker side: what a document retriever is asked and answers, and the tracker
// that asks the registered retrievers and status providers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        NoCaching,
        EnableCache,
        CacheByAll,
        CacheWindowHandle,
        ApplicationInstance
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public int CallOrder { get; set; }
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    public enum ApplicationStatus
    {
        Public,
        Private
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace HostStandIn
{
    /// <summary>The host's window tracker: asks the retrievers in call order and takes the first document found.</summary>
    public class DocumentTracker
    {
        private readonly IDocumentRetreiver[] retrievers;
        private readonly IApplicationStatusProvider[] statusProviders;

        public DocumentTracker(IEnumerable<IDocumentRetreiver> retrievers, IEnumerable<IApplicationStatusProvider> statusProviders)
        {
            this.retrievers = retrievers
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
                .ToArray();
            this.statusProviders = statusProviders.ToArray();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            foreach (var retriever in retrievers)
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    if (document != null)
                        return document;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            return null;
        }

        public ApplicationStatus? GetStatus(ApplicationInfo application)
        {
            var process = new ActiveProcess { ProcessName = application.ProcessName, ProcessId = application.ProcessId };
            foreach (var provider in statusProviders)
            {
                try
                {
                    var status = provider.GetApplicationStatus(process, application.WindowHandle);
                    if (status != null)
                        return status;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            return null;
        }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public static class DocumentTypeHelper
    {
        public const string WindowsFile = "file";
    }

    /// <summary>A document kept for a window: current for a minute, for the same process and window title.</summary>
    public class DocumentCache
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
        private readonly ApplicationInfo application;
        private readonly DateTime createdUtc = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            this.application = application;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate()
        {
            return DateTime.UtcNow - createdUtc < MaxAge;
        }

        public bool IsMatch(ApplicationInfo other)
        {
            return string.Equals(application.ProcessName, other.ProcessName, StringComparison.OrdinalIgnoreCase)
                   && application.ProcessId == other.ProcessId
                   && application.WindowTitle == other.WindowTitle;
        }
    }
}
