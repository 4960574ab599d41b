using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
    {
        return DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId)
            ? ApplicationStatus.Private
            : ApplicationStatus.Public;
    }
}
