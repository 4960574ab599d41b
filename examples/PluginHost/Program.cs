// The start: builds the host stand-in, loads every part, then runs commands from its arguments
// or, without arguments, one per line from standard input until it ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;

// HostRuntime creates this folder if needed; without HOST_DATA_DIR it is a PluginHost folder under
// the temp path.
var dataDir = Environment.GetEnvironmentVariable("HOST_DATA_DIR")
              ?? Path.Combine(Path.GetTempPath(), "PluginHost");
// Disposing the host at the end of the program also disposes every loaded plug-in that is
// IDisposable.
using var host = new HostRuntime(dataDir);
host.LoadParts();
// This goes to standard error, so standard output carries only command results.
Console.Error.WriteLine($"info: loaded {host.Plugins.Count} plug-ins, data folder {dataDir}");

if (args.Length > 0)
{
    // The arguments are rejoined and run as a single command line.
    Run(string.Join(" ", args));
}
else
{
    string line;
    while ((line = Console.ReadLine()) != null)
        Run(line);
}

void Run(string line)
{
    // There are two splits on purpose. In words, the fourth item keeps the rest of the line with
    // its spaces, so "doc WINWORD 42 My report.docx" gives the title "My report.docx". In tokens,
    // every word is split apart, so in "day Google <day> a=1 b=2" the entries after the day arrive
    // as separate name=value items.
    var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        return;
    try
    {
        // A command with too few words falls through to the usage text.
        switch (words[0])
        {
            case "doc" when words.Length == 4:
                Doc(words[1], int.Parse(words[2]), words[3]);
                break;
            case "day" when words.Length >= 3:
                Print(host.LoadDay(NewTimeline(words[1], tokens.Skip(3)), ParseDay(words[2])));
                break;
            case "fetch" when words.Length >= 4:
                // The end day comes from tokens[3], because words[3] holds the whole rest of the
                // line when assignments follow.
                Print(host.Fetch(NewTimeline(words[1], tokens.Skip(4)), ParseDay(words[2]), ParseDay(tokens[3])));
                break;
            case "set" when words.Length >= 3:
                host.Settings.Set(words[1], string.Join(" ", words[2..]));
                Console.WriteLine($"{words[1]} = {string.Join(" ", words[2..])}");
                break;
            default:
                Console.WriteLine("usage: doc <process> <pid> <window title> | day <source type> <yyyy-MM-dd> [name=value ...]"
                                  + " | fetch <source type> <yyyy-MM-dd> <yyyy-MM-dd> [name=value ...] | set <key> <value>");
                break;
        }
    }
    catch (Exception e)
    {
        // A failure prints the innermost message, for example a bad number or an unknown source
        // type, and reading continues with the next line.
        Console.WriteLine($"error: {e.GetBaseException().Message}");
    }
}

DateTime ParseDay(string text)
{
    return DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}

// A new timeline of that source type from the registered factory; each name=value sets its property of
// that name (JSON for a non-string type), else its Properties entry.
Timeline NewTimeline(string sourceType, IEnumerable<string> assignments)
{
    var timeline = host.Timelines.Create(sourceType, sourceType)
                   ?? throw new ArgumentException($"no timeline factory for {sourceType}");
    // LoadDay and Fetch pick their loader or fetcher by SourceTypeName, so it must be set.
    timeline.SourceTypeName = sourceType;
    foreach (var assignment in assignments)
    {
        // The split is at the first '=' only, so a value may itself contain '='. An assignment
        // without '=' fails on parts[1], and Run reports the error.
        var parts = assignment.Split('=', 2);
        // Only a public property whose name matches case-sensitively is set directly.
        var property = timeline.GetType().GetProperty(parts[0]);
        if (property == null)
            timeline.Properties[parts[0]] = parts[1];
        else
            property.SetValue(timeline, property.PropertyType == typeof(string) ? parts[1] : JsonConvert.DeserializeObject(parts[1], property.PropertyType));
    }
    return timeline;
}

void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        Console.WriteLine($"{activity.Group?.DisplayName} | {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName}");
}

void Doc(string processName, int processId, string title)
{
    var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title };
    // Each doc command builds a fresh tracker from all registered document retrievers and status
    // providers.
    var tracker = host.CreateDocumentTracker();
    var document = tracker.GetDocument(application);
    if (document == null)
    {
        Console.WriteLine("no document");
    }
    else
    {
        Console.WriteLine($"document: {document.DocumentName}");
        Console.WriteLine($"group: {document.DocumentGroupName}");
        Console.WriteLine($"type: {document.DocumentType}");
    }
    // A null status prints "none".
    Console.WriteLine($"status: {tracker.GetStatus(application)?.ToString() ?? "none"}");
}
