using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SelneVo.Services;

/// <summary>
/// RD Host: accepts bridge connections on TCP 27000, checks the PIN and pipes each one to the
/// requested local RD port; announces the RD ports that have a listener here.
/// </summary>
internal sealed class HostBridgeService : IDisposable
{
    public const int BridgePort = 27000;

    private readonly LanDiscovery _discovery = new();
    private readonly List<Task> _connections = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    private string _pin = "";

    public event Action<string>? Log;

    public async Task StartAsync(string pin)
    {
        if (!PairingAuth.IsValidPin(pin))
            throw new InvalidOperationException("Password / PIN must be 4–32 characters.");
        // Any earlier run is reset first, so starting twice rebinds with the new PIN.
        await StopAsync();
        _pin = pin;
        _listener = TcpPipeProxy.CreateAnyListener(BridgePort);
        _cts = new CancellationTokenSource();
        _acceptLoop = AcceptLoopAsync(_listener, _cts.Token);
        // The method is passed instead of a fixed list, so ports can be read at announcing time.
        await _discovery.StartAnnouncingRdAsync(GetListeningRdPorts);
        // This read is only for the log line; for example, listeners on 3389 and on 11100 for both
        // IPv4 and IPv6 give [11100].
        IReadOnlyList<int> ports = GetListeningRdPorts();
        Log?.Invoke($"RD Host ON: bridge TCP {BridgePort}; RD ports here: {(ports.Count > 0 ? string.Join(", ", ports) : "none listening yet")}.");
    }

    /// <summary>The RD ports with a local listener, from one read of the listener table.</summary>
    private static IReadOnlyList<int> GetListeningRdPorts() =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Select(e => e.Port).Where(p => p >= RdPortScanner.FirstRdPort && p <= RdPortScanner.LastRdPort)
            .Distinct().Order().ToList();

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            // The lock stops StopAsync from taking its snapshot while a connection is being added.
            lock (_connections)
            {
                _connections.RemoveAll(t => t.IsCompleted);
                _connections.Add(HandleAsync(client, ct));
            }
        }
    }

    private async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            string who = client.Client.RemoteEndPoint?.ToString() ?? "unknown peer";
            try
            {
                NetworkStream stream = client.GetStream();
                // A wrong PIN gives ok false. The port is then checked against 11100–11120, so a
                // bridge connection can't reach any other local port.
                var (ok, port) = await PairingAuth.ReadRequestAsync(stream, _pin, ct);
                if (!ok || port < RdPortScanner.FirstRdPort || port > RdPortScanner.LastRdPort)
                {
                    Log?.Invoke(ok ? $"Refused {who}: RD port {port} is outside 11100–11120." : $"Refused {who}: wrong PIN.");
                    await PairingAuth.WriteResponseAsync(stream, false, ct);
                    return;
                }
                using var rd = new TcpClient();
                // The local RD port is dialled before answering, so the Client hears success only
                // when a service actually accepts.
                try { await rd.ConnectAsync(IPAddress.Loopback, port, ct); }
                catch (SocketException)
                {
                    Log?.Invoke($"Refused {who}: no RD service listens on 127.0.0.1:{port}.");
                    await PairingAuth.WriteResponseAsync(stream, false, ct);
                    return;
                }
                await PairingAuth.WriteResponseAsync(stream, true, ct);
                Log?.Invoke($"{who} connected to RD port {port}.");
                await TcpPipeProxy.PipeSocketsAsync(client, rd, ct);
                Log?.Invoke($"{who} disconnected from RD port {port}.");
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // the peer left or the Host is stopping
            }
        }
    }

    public async Task StopAsync()
    {
        // The loop is captured before StopListening nulls it. A null loop means the Host wasn't
        // running, which keeps StartAsync's own reset from logging "RD Host OFF".
        Task? loop = _acceptLoop;
        StopListening();
        await _discovery.StopAsync();
        Task[] pending;
        // The accept loop is awaited together with the connections under the same 5 s cap, and
        // their errors are ignored.
        lock (_connections) { pending = _connections.Append(loop ?? Task.CompletedTask).ToArray(); _connections.Clear(); }
        try { await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        if (loop is not null) Log?.Invoke("RD Host OFF.");
    }

    private void StopListening()
    {
        // Cancelling and then stopping the listener makes the pending accept throw, which ends the
        // loop.
        try { _cts?.Cancel(); } catch { }
        _listener?.Stop();
        _cts?.Dispose();
        _cts = null;
        _listener = null;
        _acceptLoop = null;
    }

    /// <summary>Synchronous stop for process exit: ends the listener, pipes and announcing.</summary>
    public void StopInProcess()
    {
        // Nothing is awaited here; open pipes are only signalled through the cancelled token.
        StopListening();
        _discovery.StopInProcess();
    }

    public void Dispose() => StopInProcess();
}
