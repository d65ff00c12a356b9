/*
 * Makes a discovered RD Host's RD ports reachable on this PC's loopback. StartForwardingAsync
 * pauses the local RD service through Session when needed, then opens one loopback listener per
 * announced RD port with its own accept loop. Each accepted connection dials the Host's bridge
 * port and sends the PIN with the requested port. If the Host accepts, the two sockets are piped
 * until either side ends. StopForwardingAsync cancels the shared token, closes the listeners,
 * waits briefly for the loops and then restores the paused service. Session must be assigned
 * before forwarding starts.
 */
using System.Net.Sockets;
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// RD Client: finds RD Hosts and makes a chosen Host's RD ports reachable on local loopback. Each
/// local connection is carried to the Host's bridge port after the PIN handshake.
/// </summary>
internal sealed class ClientBridgeService : IDisposable
{
    private readonly LanDiscovery _discovery = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly List<Task> _tasks = new();
    private CancellationTokenSource? _cts;
    private bool _discoveryStarted;

    public SessionState Session { get; set; } = null!;
    public event Action<string>? Log;
    public event Action? HostsChanged;

    public IReadOnlyList<HostInfo> GetDiscoveredHosts() => _discovery.GetRdHosts();

    public async Task StartDiscoveryAsync()
    {
        // A repeated start only raises HostsChanged, so the window refreshes from hosts already
        // found.
        if (_discoveryStarted)
        {
            HostsChanged?.Invoke();
            return;
        }
        // Subscribing before listening means no early announcement is missed; on failure the
        // handler is removed so a retry doesn't subscribe twice.
        _discovery.HostsChanged += OnHostsChanged;
        try
        {
            await _discovery.StartListeningAsync();
            _discoveryStarted = true;
            Log?.Invoke($"RD discovery ON (UDP {LanDiscovery.DiscoveryPort})…");
        }
        catch
        {
            _discovery.HostsChanged -= OnHostsChanged;
            throw;
        }
    }

    public async Task StopDiscoveryAsync()
    {
        if (!_discoveryStarted) return;
        _discovery.HostsChanged -= OnHostsChanged;
        _discoveryStarted = false;
        await _discovery.StopAsync();
        Log?.Invoke("RD discovery OFF.");
    }

    private void OnHostsChanged() => HostsChanged?.Invoke();

    public async Task StartForwardingAsync(HostInfo host, string pin, CancellationToken ct = default)
    {
        if (!PairingAuth.IsValidPin(pin))
            throw new InvalidOperationException("Password / PIN must be 4–32 characters.");
        if (host.RdPorts.Count == 0)
            throw new InvalidOperationException($"{host.MachineName} announces no RD port.");
        // Validation comes first, so a bad Host or PIN leaves the current forwarding running;
        // stopping then frees ports held for the previous Host.
        await StopForwardingAsync();

        await LocalRdServiceLease.PauseIfNeededAsync(Session, host.RdPorts, m => Log?.Invoke(m), ct);
        var cts = new CancellationTokenSource();
        // The token source is stored before any listener opens, so StopListeners can cancel the
        // loops even when a later port fails to open.
        _cts = cts;
        try
        {
            foreach (int port in host.RdPorts)
            {
                TcpListener listener = TcpPipeProxy.CreateLoopbackListener(port);
                _listeners.Add(listener);
                _tasks.Add(AcceptLoopAsync(listener, host, port, pin, cts.Token));
            }
        }
        catch (SocketException ex)
        {
            // Closes listeners already opened, for example 11100 when 11101 is taken, and restores
            // the paused service before rethrowing.
            await StopForwardingAsync();
            throw new InvalidOperationException("A local RD port could not be opened: " + ex.Message, ex);
        }
        Log?.Invoke($"Forwarding 127.0.0.1:{string.Join(", ", host.RdPorts)} to {host.MachineName} ({host.IpAddress}).");
    }

    private async Task AcceptLoopAsync(TcpListener listener, HostInfo host, int port, string pin, CancellationToken ct)
    {
        var connections = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            TcpClient local;
            try { local = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            // Finished connections are pruned so the list doesn't grow over a long session.
            connections.RemoveAll(t => t.IsCompleted);
            connections.Add(ForwardAsync(local, host, port, pin, ct));
        }
        // Waiting here makes the loop's task cover its open pipes, so the wait in
        // StopForwardingAsync includes them.
        await Task.WhenAll(connections);
    }

    private async Task ForwardAsync(TcpClient local, HostInfo host, int port, string pin, CancellationToken ct)
    {
        // Both sockets are disposed on every exit path, including a refused handshake.
        using (local)
        using (var remote = new TcpClient())
        {
            try
            {
                await remote.ConnectAsync(host.IpAddress, host.BridgePort, ct);
                NetworkStream stream = remote.GetStream();
                await PairingAuth.WriteRequestAsync(stream, pin, port, ct);
                if (!await PairingAuth.ReadResponseAsync(stream, ct))
                {
                    Log?.Invoke($"{host.MachineName} refused RD port {port}.");
                    return;
                }
                await TcpPipeProxy.PipeSocketsAsync(local, remote, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log?.Invoke($"RD port {port} via {host.MachineName}: {ex.Message}");
            }
        }
    }

    /// <summary>Frees every local RD port, then restores a paused local RD service.</summary>
    public async Task<bool> StopForwardingAsync()
    {
        // The snapshot is taken before StopListeners clears _tasks; the wait is capped at 5 s and
        // its errors are ignored.
        Task[] tasks = _tasks.ToArray();
        bool wasForwarding = _listeners.Count > 0;
        StopListeners();
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        if (wasForwarding) Log?.Invoke("RD forwarding OFF; local RD ports are free.");
        // Without a Session there is nothing to restore, so the result is true.
        return Session is null || await LocalRdServiceLease.RestoreIfNeededAsync(Session, m => Log?.Invoke(m), CancellationToken.None);
    }

    private void StopListeners()
    {
        try { _cts?.Cancel(); } catch { }
        foreach (TcpListener listener in _listeners) listener.Stop();
        _listeners.Clear();
        _tasks.Clear();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>Synchronous stop for process exit: ends forwarding and discovery.</summary>
    public void StopInProcess()
    {
        // Doesn't wait or restore a paused RD service, so any restore still recorded in Session
        // stays recorded.
        StopListeners();
        _discovery.StopInProcess();
        _discoveryStarted = false;
    }

    public void Dispose() => StopInProcess();
}
