// Stand-ins for the SmartQueue and PenDriveBroadcaster modes. Those modes exist only as names in
// ShareMode: nothing in the code says what they do, so these classes hold only the members that
// BridgeCoordinator calls and do nothing.
#pragma warning disable CS0067 // Log is never raised: there is no work to report.

namespace SelneVo.Services;

/// <summary>Stand-in: Host-side SmartQueue manager.</summary>
internal sealed class SmartQueueManager : IDisposable
{
    public event Action<string>? Log;
    public void Dispose() { }
}

/// <summary>Stand-in: network queue server over a SmartQueueManager.</summary>
internal sealed class NetworkSpoolServer : IDisposable
{
    public NetworkSpoolServer(SmartQueueManager manager) { }
    public event Action<string>? Log;
    public void Stop() { }
    public void Dispose() { }
}

/// <summary>Stand-in: Client-side SmartQueue service.</summary>
internal sealed class SmartQueueClientService : IDisposable
{
    public event Action<string>? Log;
    public void Stop() { }
    public void Dispose() { }
}

/// <summary>Stand-in: Host-side PenDrive service.</summary>
internal sealed class PenDriveServerService : IDisposable
{
    public event Action<string>? Log;
    public void Stop() { }
    public void Dispose() { }
}

/// <summary>Stand-in: Client-side PenDrive service.</summary>
internal sealed class PenDriveClientService : IDisposable
{
    public event Action<string>? Log;
    public void Disconnect() { }
    public void Dispose() { }
}
