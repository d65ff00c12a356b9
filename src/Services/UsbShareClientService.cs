/*
 * Manages the client side of USB/IP sharing: it passes on LAN discovery of USB hosts, attaches the
 * selected remote devices through the usbip command-line wrapper, and detaches exactly the ports
 * it recorded. Each successful attach is written to SessionState and saved right away.
 * DetachOursAsync gathers ports from both the in-memory list and the persisted session, so it can
 * still undo them after a restart. After an attach, a background loop polls every two seconds for
 * the first attached port and drops that record once it is missing twice in a row. Status goes out
 * through the Log, HostsChanged and AttachmentHealthChanged events.
 */
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// Client-side USB/IP management. Discovers Host USB devices via the same LAN discovery
/// mechanism as RD, and orchestrates attach/detach of multiple devices.
/// Attached state persists to SessionState so clean-restore works after a crash.
/// </summary>
internal sealed class UsbShareClientService : IDisposable
{
    private readonly LanDiscovery _discovery = new();
    /// <summary>
    /// Mirrors Session.AttachedDevices with one record per port this instance attached. It is
    /// emptied at the start of each attach batch, but only after the previous ports detached.
    /// </summary>
    private readonly List<AttachedDeviceRecord> _attachedList = new();
    /// <summary>
    /// Stops StartDiscoveryAsync from subscribing to the discovery event twice.
    /// </summary>
    private bool _discoveryStarted;
    private UsbHostInfo? _attached;   // first attached device for back-compat
    /// <summary>
    /// Set only when a batch attached at least one device, and reset by every clear path.
    /// </summary>
    private bool _weAttached;
    /// <summary>
    /// Port of the first attached record. DetachOursAsync adds it to the ports it detaches.
    /// </summary>
    private int? _attachedPort;
    /// <summary>
    /// The health loop's token source and task are set together by StartAttachmentHealthMonitor and
    /// set to null together when stopped.
    /// </summary>
    private CancellationTokenSource? _healthCts;
    private Task? _healthLoop;

    /// <summary>
    /// AttachMultipleAsync throws if this is null. The detach and clear paths skip session work
    /// when it is null.
    /// </summary>
    public SessionState Session { get; set; } = null!;
    public event Action<string>? Log;
    public event Action? HostsChanged;
    /// <summary>
    /// Arguments are a connected flag and a message, always raised through RaiseAttachmentHealth.
    /// </summary>
    public event Action<bool, string>? AttachmentHealthChanged;

    public bool WeAttached => _weAttached;

    /// <summary>Returns all discovered USB Host machines (from LAN discovery).</summary>
    public IReadOnlyList<UsbHostInfo> GetDiscoveredHosts() => _discovery.GetUsbHosts();

    public IReadOnlyList<AttachedDeviceRecord> AttachedDevices => _attachedList;

    /// <summary>First attached device (back-compat).</summary>
    public UsbHostInfo? AttachedDevice => _attached;

    public async Task StartDiscoveryAsync()
    {
        // A repeat call only raises HostsChanged again, so a caller can refresh its list without
        // restarting the listener.
        if (_discoveryStarted)
        {
            HostsChanged?.Invoke();
            return;
        }
        // A missing client tool only logs a hint here, and discovery still starts. Attaching is
        // what refuses to run.
        if (UsbipCli.FindUsbipClient() == null)
            Log?.Invoke(UsbipCli.ClientInstallHint);

        // Subscribed before listening starts. The catch unsubscribes again, so a failed start
        // leaves no handler and _discoveryStarted false, which allows a retry.
        _discovery.HostsChanged += OnHostsChanged;
        try
        {
            await _discovery.StartListeningAsync();
            _discoveryStarted = true;
            Log?.Invoke($"USB discovery ON (UDP {LanDiscovery.DiscoveryPort})…");
        }
        catch
        {
            _discovery.HostsChanged -= OnHostsChanged;
            throw;
        }
    }

    public async Task StopDiscoveryAsync()
    {
        if (!_discoveryStarted)
            return;
        _discovery.HostsChanged -= OnHostsChanged;
        _discoveryStarted = false;
        await _discovery.StopAsync();
        Log?.Invoke("USB discovery OFF.");
    }

    /// <summary>Attach a single device (back-compat — delegates to AttachMultipleAsync).</summary>
    public async Task AttachAsync(UsbHostInfo host, CancellationToken ct = default)
        => await AttachMultipleAsync(new[] { host }, ct);

    /// <summary>Attach multiple devices. Each attach is tracked in Session for safe restore.</summary>
    public async Task AttachMultipleAsync(IReadOnlyList<UsbHostInfo> hosts, CancellationToken ct = default)
    {
        if (hosts.Count == 0) throw new InvalidOperationException("Select at least one remote USB device to attach.");
        if (UsbipCli.FindUsbipClient() == null) throw new InvalidOperationException(UsbipCli.ClientInstallHint);
        if (Session == null) throw new InvalidOperationException("Safe USB session tracking is unavailable.");

        // Ports from earlier attachments are detached first. If any detach fails, the new batch is
        // refused so the old ports stay recorded for cleanup.
        if (!await DetachOursAsync())
            throw new InvalidOperationException("Cleanup of previous Client USB attachment is pending. Complete Cleanup & Restore, then retry.");

        _attachedList.Clear();
        Session.AttachedDevices.Clear();
        foreach (var host in hosts)
        {
            // Bad IP or bus details abort the whole batch. Devices attached earlier in the same
            // batch stay attached and recorded. An unreachable host, an unexported bus or a failed
            // attach only skips that one device.
            if (!UsbipCli.IsValidHostIp(host.IpAddress) || !UsbipCli.IsValidBusId(host.BusId))
                throw new InvalidOperationException($"The selected USB Host details are invalid ({host.Display}).");
            Log?.Invoke($"Checking USB/IP Host {host.IpAddress}:{UsbipCli.UsbipPort} for {host.BusId}…");
            var test = await UsbipCli.TestUsbipHostAsync(host.IpAddress, ct);
            if (!test.Ok)
            {
                Log?.Invoke($"Host {host.IpAddress} check failed: {test.Message}");
                continue;
            }
            var list = await UsbipCli.ListRemoteAsync(host.IpAddress, ct);
            if (!list.Ok || !UsbipCli.RemoteListContainsBus(list.Output, host.BusId))
            {
                Log?.Invoke($"Host {host.IpAddress} does not currently export bus {host.BusId}.");
                continue;
            }
            Log?.Invoke($"Attaching {host.BusId} ({host.DeviceName}) from {host.IpAddress}…");
            var attach = await UsbipCli.AttachAsync(host.IpAddress, host.BusId, ct);
            // A device counts only when the attach reports a port number. Without one there is
            // nothing exact to detach later.
            if (attach.Ok && attach.Port is int port)
            {
                var record = new AttachedDeviceRecord
                {
                    Port = port,
                    HostIp = host.IpAddress,
                    MachineName = host.MachineName,
                    BusId = host.BusId,
                    DeviceName = host.DeviceName
                };
                _attachedList.Add(record);
                Session.AttachedDevices.Add(record);
                Session.UsbClientAttached = true;
                // Saved after each device, so if the process dies mid-batch the ports attached so
                // far are still on record.
                Session.Save();
                Log?.Invoke($"Attached on owned port {port}. Device Manager check: {host.DeviceName}");
            }
            else
            {
                Log?.Invoke($"Attach failed for {host.BusId}: {attach.Message}");
            }
        }
        // If every device was skipped, ClearAttachment resets and saves the session flags before
        // the exception.
        if (_attachedList.Count == 0)
        {
            ClearAttachment();
            throw new InvalidOperationException("None of the selected remote USB devices could be attached.");
        }
        // Backward-compat singular fields track the first attachment.
        var first = _attachedList[0];
        _attachedPort = first.Port;
        // Can be null if no input matches, which is why the monitor call falls back to hosts[0].
        _attached = hosts.FirstOrDefault(h => h.BusId == first.BusId && h.IpAddress == first.HostIp);
        _weAttached = true;
        Session.UsbClientAttached = true;
        Session.UsbClientAttachPending = false;
        Session.UsbClientPendingProcessId = null;
        Session.UsbClientPort = first.Port;
        Session.UsbClientHostIp = first.HostIp;
        Session.UsbClientBusId = first.BusId;
        Session.Save();
        // Only the first record's port is watched.
        StartAttachmentHealthMonitor(_attached ?? hosts[0], first.Port);
        RaiseAttachmentHealth(true, $"Remote USB connection verified for {_attachedList.Count} device(s).");
    }

    /// <summary>Exact reverse of every recorded owned port. Clears state only when all ports detach successfully.</summary>
    public async Task<bool> DetachOursAsync()
    {
        // The monitor is stopped before ports are gathered, so it does not remove records during
        // the collection.
        await StopAttachmentHealthMonitorAsync();
        // The set removes duplicates. For example, a first device on port 3 appears in the list,
        // in Session.AttachedDevices, in UsbClientPort and in _attachedPort, yet it is detached
        // only once.
        var ports = new HashSet<int>();
        foreach (var rec in _attachedList) ports.Add(rec.Port);
        if (Session?.AttachedDevices != null)
            foreach (var rec in Session.AttachedDevices) ports.Add(rec.Port);
        if (Session?.UsbClientPort is int persistedPort) ports.Add(persistedPort);
        if (_attachedPort is int runtimePort) ports.Add(runtimePort);

        // With nothing recorded, only the in-memory state is reset and success is reported.
        if (ports.Count == 0)
        {
            _attached = null;
            _attachedPort = null;
            _attachedList.Clear();
            _weAttached = false;
            return true;
        }
        // Returns false with all records kept, which makes AttachMultipleAsync refuse until
        // cleanup succeeds.
        if (UsbipCli.FindUsbipClient() == null)
        {
            Log?.Invoke("Exact detach could not run because the usbip Client tool is missing. Pending cleanup was preserved.");
            Session?.Save();
            return false;
        }
        var clean = true;
        foreach (var port in ports)
        {
            // Uses no cancellation token, so a detach cannot be cut off partway.
            var detach = await UsbipCli.DetachPortAsync(port, CancellationToken.None);
            // A failure does not stop the other ports. Since clean becomes false, every record is
            // kept, including ports that did detach, and a retry tries them all again.
            if (!detach.Ok)
            {
                Log?.Invoke($"Detach of port {port} failed: {detach.Output}");
                clean = false;
                continue;
            }
            Log?.Invoke($"Detached owned USB/IP port {port}.");
        }
        if (clean)
        {
            ClearAttachment();
            return true;
        }
        Session?.Save();
        return false;
    }

    /// <summary>Clean stop: detach recorded ports and clear state.</summary>
    public async Task<bool> StopAsync()
    {
        // Detach runs first, and discovery stops whatever the result. The return value reports
        // only the detach.
        var clean = await DetachOursAsync();
        await StopDiscoveryAsync();
        return clean;
    }

    /// <summary>In-process shutdown only (no detach). Used when Client is still running.</summary>
    public void StopInProcess()
    {
        _healthCts?.Cancel();
        _healthCts?.Dispose();
        _healthCts = null;
        _healthLoop = null;
        _discovery.StopInProcess();
        _discoveryStarted = false;
        _attached = null;
        _attachedPort = null;
        _attachedList.Clear();
        _weAttached = false;
    }

    private void OnHostsChanged() => HostsChanged?.Invoke();

    private void StartAttachmentHealthMonitor(UsbHostInfo host, int port)
    {
        // Any earlier monitor is cancelled so only one loop runs at a time.
        _healthCts?.Cancel();
        _healthCts?.Dispose();
        _healthCts = new CancellationTokenSource();
        // The task is stored, not awaited. It runs until cancelled or until the port is judged
        // lost.
        _healthLoop = MonitorAttachmentAsync(host.IpAddress, host.BusId, port, _healthCts.Token);
    }

    private async Task StopAttachmentHealthMonitorAsync()
    {
        // Taken out of the field first, so a second call finds null and returns at once.
        var cts = _healthCts;
        _healthCts = null;
        if (cts == null) return;
        cts.Cancel();
        var loop = _healthLoop;
        _healthLoop = null;
        if (loop != null)
        {
            // Waits at most two seconds. Any exception, including the timeout, is ignored before
            // the source is disposed.
            try { await loop.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch { }
        }
        cts.Dispose();
    }

    private async Task MonitorAttachmentAsync(string expectedHost, string expectedBus, int expectedPort, CancellationToken ct)
    {
        int consecutiveMissing = 0;
        bool degradedReported = false;

        while (!ct.IsCancellationRequested)
        {
            // The wait comes first, so the first check happens about two seconds after attaching.
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
            catch (OperationCanceledException) { break; }

            var snapshot = await UsbipCli.GetAttachedDevicesAsync(ct);
            // A failed snapshot is reported once as degraded but still connected. It does not
            // count toward the missing total.
            if (!snapshot.Ok)
            {
                if (!degradedReported)
                {
                    degradedReported = true;
                    RaiseAttachmentHealth(true, "Remote USB is still marked connected, but its driver state cannot currently be verified.");
                }
                continue;
            }

            var record = snapshot.Records.FirstOrDefault(a => a.Port == expectedPort);
            // Healthy means the port is listed with the same host and bus. This resets the miss
            // count and reports recovery if a degraded state was reported earlier.
            if (record != null && UsbipCli.SameEndpoint(record, expectedHost, expectedBus))
            {
                consecutiveMissing = 0;
                if (degradedReported)
                {
                    degradedReported = false;
                    RaiseAttachmentHealth(true, "Remote USB connection verified again.");
                }
                continue;
            }

            // A port that is active but has no readable record is treated as degraded, not
            // missing.
            if (snapshot.ActivePorts.Contains(expectedPort) && record == null)
            {
                if (!degradedReported)
                {
                    degradedReported = true;
                    RaiseAttachmentHealth(true, "Remote USB port is present, but its identity is temporarily unavailable.");
                }
                continue;
            }

            // Reached when the port is absent or holds a different endpoint. Miss, miss removes
            // the record. Miss, verified, miss only reaches a count of 1.
            consecutiveMissing++;
            if (consecutiveMissing >= 2)
            {
                // The exact recorded endpoint is no longer active; the other attached devices keep their records.
                _attachedList.RemoveAll(a => a.Port == expectedPort);
                Session.AttachedDevices.RemoveAll(a => a.Port == expectedPort);
                // With other devices still attached, only the first-device fields are cleared. The
                // remaining records and UsbClientAttached stay as they are.
                if (_attachedList.Count == 0)
                    ClearAttachment();
                else
                {
                    _attached = null;
                    _attachedPort = null;
                    Session.UsbClientPort = null;
                    Session.UsbClientHostIp = null;
                    Session.UsbClientBusId = null;
                    Session.Save();
                }
                Log?.Invoke($"Remote USB {expectedHost}/{expectedBus} is no longer attached on port {expectedPort}.");
                RaiseAttachmentHealth(false, "Remote USB connection was lost. The stale app-owned record was cleared; select the device and connect again when it is available.");
                // The loop ends here, so the remaining devices are not watched afterwards.
                break;
            }
        }
    }

    private void RaiseAttachmentHealth(bool connected, string message)
    {
        // Exceptions from subscribers are logged instead of thrown, so they cannot break the
        // monitor loop or an attach.
        try { AttachmentHealthChanged?.Invoke(connected, message); }
        catch (Exception ex) { Log?.Invoke("USB health status callback: " + ex.Message); }
    }

    // Clear all attachment state so UI reflects disconnected
    private void ClearAttachment()
    {
        // Resets memory and session fields, then adds the Save so the cleared state is persisted.
        ClearAttachmentInMemory();
        if (Session == null)
            return;

        Session.AttachedDevices.Clear();
        Session.UsbClientAttached = false;
        Session.UsbClientAttachPending = false;
        Session.UsbClientPendingProcessId = null;
        Session.UsbClientPort = null;
        Session.UsbClientHostIp = null;
        Session.UsbClientBusId = null;
        Session.Save();
    }

    /// <summary>
    /// Resets fields without saving, leaving persistence to the caller.
    /// </summary>
    private void ClearAttachmentInMemory()
    {
        _weAttached = false;
        _attached = null;
        _attachedPort = null;
        _attachedList.Clear();
        if (Session == null)
            return;

        Session.AttachedDevices.Clear();
        Session.UsbClientAttached = false;
        Session.UsbClientAttachPending = false;
        Session.UsbClientPendingProcessId = null;
        Session.UsbClientPort = null;
        Session.UsbClientHostIp = null;
        Session.UsbClientBusId = null;
    }

    /// <summary>
    /// Dispose does not detach. Recorded ports stay in Session for a later cleanup.
    /// </summary>
    public void Dispose() => StopInProcess();
}
