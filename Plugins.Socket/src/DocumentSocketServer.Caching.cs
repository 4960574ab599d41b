/*
 * Restarts the loopback WebSocket server whenever it is missing or not listening, with
 * DocumentExtension served at the root path, and only logs a start-up error. It then drops expired
 * entries from both document caches, even when the start failed.
 */
using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    private void UpdateCache()
    {
        try
        {
            if (server is not { IsListening: true })
            {
                server = new WebSocketServer(IPAddress.Loopback, port, false);
                server.AddWebSocketService<DocumentExtension>("/");
                server.Start();
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        DocumentCacheById.RemoveExpired();
        DocumentCacheByProcessName.RemoveExpired();
    }
}
