using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public class DocumentExtension : WebSocketBehavior
{
    internal const string FF_EXTENSION = "url";

    internal const string FILE_EXTENSION = "file";

    public DocumentExtension()
    {
        IgnoreExtensions = true;
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
        if (message.ProcessId is null)
        {
            DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName!.ToLower()] = message;
            return;
        }

        DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
    }

    protected override void OnOpen() { }

    protected override void OnClose(CloseEventArgs e) { }

    protected override void OnError(ErrorEventArgs e) { }
}
