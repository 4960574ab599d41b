using System;
using System.Collections.Generic;
using System.Timers;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using Timer = System.Timers.Timer;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }

    public static LruCache<string, BrowserMessage>
        DocumentCacheByProcessName { get; private set; }

    private readonly int port = 11700;

    private WebSocketServer? server;

    public DocumentSocketServer()
    {
        int? cacheMaxItemCount = null;
        var cacheMaxAge = TimeSpan.FromMinutes(5);
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(
            cacheMaxItemCount,
            cacheMaxAge
        );
        DocumentCacheById = new LruCache<int?, BrowserMessage>(cacheMaxItemCount, cacheMaxAge);

        var cacheTimer = new Timer
        {
            AutoReset = true,
            Interval = 60 * 1000
        };
        cacheTimer.Elapsed += UpdateCache;
        cacheTimer.Start();

        UpdateCache();
    }

    public static DocumentInfo? GetDocument(string? processName, int? processId)
    {
        var browserMessage = FindBrowserMessage(processName, processId);

        if (browserMessage is null)
        {
            return null;
        }

        return ParseMessage(browserMessage);
    }

    private static DocumentInfo? ParseMessage(BrowserMessage message)
    {
        if (message.DocumentType is null)
        {
            return ResolveUrlDocument(message);
        }

        var documentType = message.DocumentType;
        var resolvedName = message.DocumentName ?? ParseDocument(message.Document!, documentType);
        if (resolvedName is null)
        {
            return null;
        }

        var resolvedGroup = message.DocumentGroup ?? ParseGroup(resolvedName, documentType);

        return new DocumentInfo
        {
            DocumentGroupName = resolvedGroup,
            DocumentName = resolvedName,
            DocumentType = documentType,
            Title = message.Title
        };
    }

    private static DocumentInfo? ResolveUrlDocument(BrowserMessage message)
    {
        message.DocumentType = DocumentExtension.FF_EXTENSION;
        message.Document = message.Url!;
        return ParseMessage(message);
    }

    private static string? ParseDocument(string document, string type)
    {
        if (type != DocumentExtension.FF_EXTENSION)
        {
            return document;
        }

        var uri = UrlHelper.ExtractUrl(document);
        if (uri is null)
        {
            return null;
        }

        return uri.ToString();
    }

    private static string? ParseGroup(string document, string type)
    {
        if (type == DocumentExtension.FF_EXTENSION)
        {
            var uri = UrlHelper.ExtractUrl(document);
            if (uri is null)
            {
                return null;
            }

            return uri.Host;
        }

        if (type == DocumentExtension.FILE_EXTENSION)
        {
            return System.IO.Path.GetFileName(document);
        }

        return document;
    }

    public static bool IsPrivate(string? processName, int? processId)
    {
        var browserMessage = FindBrowserMessage(processName, processId);
        if (browserMessage is not null)
        {
            return browserMessage.IsPrivate ?? false;
        }

        return false;
    }

    private static BrowserMessage? FindBrowserMessage(string? processName, int? processId)
    {
        var browserMessage = DocumentCacheById.GetValueOrDefault(processId);

        if (browserMessage is null)
        {
            var mappedProcessName = _mapProcessNames.GetValueOrDefault(processName!.ToLower())
                ?.ToLower() ?? processName!.ToLower();
            browserMessage = DocumentCacheByProcessName.GetValueOrDefault(mappedProcessName);
        }

        return browserMessage;
    }

    #region Caching

    private void UpdateCache(object? sender, ElapsedEventArgs e)
    {
        UpdateCache();
    }

    #endregion

    public static Dictionary<string, string> _mapProcessNames = new()
    {
        { "firefox-bin-eng", "firefox" }, { "firefox-bin", "firefox" },
        { "firefox-esr", "firefox" }, { "firefox-esr-eng", "firefox" }
    };
}
