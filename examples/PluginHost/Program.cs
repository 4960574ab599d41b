// The start: builds the host stand-in, loads every part, then runs commands from its arguments
// or, without arguments, one per line from standard input until it ends.
using System;
using System.IO;
using HostStandIn;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

var dataDir = Environment.GetEnvironmentVariable("HOST_DATA_DIR")
              ?? Path.Combine(Path.GetTempPath(), "PluginHost");
using var host = new HostRuntime(dataDir);
host.LoadParts();
Console.Error.WriteLine($"info: loaded {host.Plugins.Count} plug-ins, data folder {dataDir}");

if (args.Length > 0)
{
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
    var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        return;
    try
    {
        switch (words[0])
        {
            case "doc" when words.Length == 4:
                Doc(words[1], int.Parse(words[2]), words[3]);
                break;
            case "set" when words.Length >= 3:
                host.Settings.Set(words[1], string.Join(" ", words[2..]));
                Console.WriteLine($"{words[1]} = {string.Join(" ", words[2..])}");
                break;
            default:
                Console.WriteLine("usage: doc <process> <pid> <window title> | set <key> <value>");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.Message}");
    }
}

void Doc(string processName, int processId, string title)
{
    var application = new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = title };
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
    Console.WriteLine($"status: {tracker.GetStatus(application)?.ToString() ?? "none"}");
}
