/*
 * Discovers and announces machines on the local IPv4 network over UDP broadcast. In announce mode
 * a background loop broadcasts a pipe-separated text packet every 2 seconds, either one
 * remote-desktop packet or one packet per USB device. In listen mode a loop receives packets on
 * the discovery port, parses and filters them, and keeps the latest one per host in two tables
 * that readers prune by age. All start and stop calls go through one semaphore, and each start
 * first tears down the previous socket, loop and tables, so one instance runs only one mode at a
 * time.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// Holds at most one UDP socket, cancellation source and loop task at a time; starting any mode
/// replaces whatever was running.
/// </summary>
internal sealed class LanDiscovery : IDisposable
{
    /// <summary>
    /// Leading fields that tell the two packet kinds apart; the listener checks the USB prefix
    /// first and tries every other packet as remote-desktop.
    /// </summary>
    private const string DiscoveryMagic = "RALNOLIA1";
    private const string UsbDiscoveryMagic = "TKRU";
    /// <summary>
    /// Listeners bind this port and announcers send to it on every broadcast target.
    /// </summary>
    internal const int DiscoveryPort = 27001;
    /// <summary>
    /// Sent in every remote-desktop announcement, and ParseRd rejects packets carrying any other
    /// value, so the port part of each remote-desktop key is always this number.
    /// </summary>
    private const int BridgeTcpPort = 27000;

    // Keyed by "ip:port" — multiple PCs can exist at the same IP on different ports
    private readonly Dictionary<string, HostInfo> _rdHosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "ip|busId", so each exported device on a host has its own entry.
    /// </summary>
    private readonly Dictionary<string, UsbHostInfo> _usbHosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises the start and stop methods so two callers never swap the socket, token and loop
    /// fields at once.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Raised on the background listen loop for every accepted packet, outside the table locks, so
    /// handlers must marshal to their own thread.
    /// </summary>
    public event Action? HostsChanged;

    /// <summary>
    /// Stale entries are removed only here at read time; the listen loop never prunes. Returns a
    /// snapshot sorted by machine name.
    /// </summary>
    public IReadOnlyList<HostInfo> GetRdHosts()
    {
        lock (_rdHosts)
        {
            Prune(_rdHosts, x => x.LastSeenUtc);
            return _rdHosts.Values.OrderBy(h => h.MachineName).ToList();
        }
    }

    public IReadOnlyList<UsbHostInfo> GetUsbHosts()
    {
        lock (_usbHosts)
        {
            Prune(_usbHosts, x => x.LastSeenUtc);
            return _usbHosts.Values.OrderBy(h => h.MachineName).ToList();
        }
    }

    // Backward-compatible RD API.
    public IReadOnlyList<HostInfo> GetHosts() => GetRdHosts();

    /// <summary>
    /// getPorts is called afresh on each 2-second cycle, so the advertised port list follows
    /// changes without a restart.
    /// </summary>
    public async Task StartAnnouncingRdAsync(Func<IReadOnlyList<int>> getPorts)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // Runs inside the semaphore, so the old socket is closed and its loop awaited before
            // the new socket is created.
            await StopCoreAsync().ConfigureAwait(false);
            CancellationTokenSource cts = new();
            UdpClient udp = CreateUdp(bindDiscoveryPort: false);
            _cts = cts;
            _udp = udp;
            // The loop captures the local socket and token rather than the fields, so later field
            // swaps never reach a running loop.
            _loop = Task.Run(() => AnnounceRdLoopAsync(udp, getPorts, cts.Token));
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Wraps a single-device source: a null device becomes an empty list, which the USB loop treats
    /// as nothing to announce for that cycle.
    /// </summary>
    public async Task StartAnnouncingUsbAsync(Func<CancellationToken, Task<UsbDeviceItem?>> getDevice)
    {
        await StartAnnouncingUsbMultipleAsync(async ct =>
        {
            UsbDeviceItem? device = await getDevice(ct).ConfigureAwait(false);
            return device is null ? Array.Empty<UsbDeviceItem>() : new[] { device };
        }).ConfigureAwait(false);
    }

    public async Task StartAnnouncingUsbMultipleAsync(Func<CancellationToken, Task<IReadOnlyList<UsbDeviceItem>>> getDevices)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            CancellationTokenSource cts = new();
            UdpClient udp = CreateUdp(bindDiscoveryPort: false);
            _cts = cts;
            _udp = udp;
            _loop = Task.Run(() => AnnounceUsbLoopAsync(udp, getDevices, cts.Token));
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StartListeningAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            CancellationTokenSource cts = new();
            // Only the listener binds the fixed discovery port; announcers use an ephemeral one.
            UdpClient udp = CreateUdp(bindDiscoveryPort: true);
            _cts = cts;
            _udp = udp;
            _loop = Task.Run(() => ListenLoopAsync(udp, cts.Token));
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Swaps the fields to null first so no other caller sees the old session, then cancels and
    /// closes; closing the socket is what ends a pending ReceiveAsync.
    /// </summary>
    private async Task StopCoreAsync()
    {
        CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        UdpClient? udp = Interlocked.Exchange(ref _udp, null);
        Task? loop = Interlocked.Exchange(ref _loop, null);
        try { cts?.Cancel(); } catch { }
        try { udp?.Close(); } catch { }
        bool timedOut = false;
        if (loop is not null)
        {
            // Waits at most 3 seconds; cancellation, disposal and other loop faults count as
            // stopped.
            try { await loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch (TimeoutException) { timedOut = true; }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch { }
        }
        cts?.Dispose();
        udp?.Dispose();
        // Both tables are emptied on every stop, so a mode switch never shows hosts from the
        // previous session.
        lock (_rdHosts) { _rdHosts.Clear(); }
        lock (_usbHosts) { _usbHosts.Clear(); }
        if (timedOut)
        {
            // A loop that did not finish is put back in _loop, so the next start or stop awaits it
            // again before rebinding.
            _loop = loop;
            throw new TimeoutException("The discovery loop did not stop within 3 seconds. Rebinding is blocked.");
        }
    }

    /// <summary>
    /// Synchronous teardown for Dispose: it neither takes the semaphore nor awaits the loop, and
    /// relies on cancellation and the closed socket to end it.
    /// </summary>
    public void StopInProcess()
    {
        CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
        UdpClient? udp = Interlocked.Exchange(ref _udp, null);
        Interlocked.Exchange(ref _loop, null);
        try { cts?.Cancel(); } catch { }
        try { udp?.Close(); } catch { }
        cts?.Dispose();
        udp?.Dispose();
        lock (_rdHosts) { _rdHosts.Clear(); }
        lock (_usbHosts) { _usbHosts.Clear(); }
    }

    public void Dispose() => StopInProcess();

    private static UdpClient CreateUdp(bool bindDiscoveryPort)
    {
        // ExclusiveAddressUse makes a second bind of the discovery port on this machine fail
        // instead of sharing it.
        UdpClient udp = new()
        {
            EnableBroadcast = true,
            Client = { ExclusiveAddressUse = true }
        };
        // Port 0 lets the OS pick a free port; on a bind failure the socket is disposed before the
        // exception reaches the caller.
        try { udp.Client.Bind(new IPEndPoint(IPAddress.Any, bindDiscoveryPort ? DiscoveryPort : 0)); }
        catch { udp.Dispose(); throw; }
        return udp;
    }

    /// <summary>
    /// Drops entries not refreshed in the last 45 seconds; with a 2-second announce interval a host
    /// survives roughly 22 lost packets.
    /// </summary>
    private static void Prune<T>(Dictionary<string, T> map, Func<T, DateTime> lastSeen)
    {
        DateTime stale = DateTime.UtcNow.AddSeconds(-45);
        // Keys are copied to a list first because the dictionary cannot be modified while it is
        // being enumerated.
        foreach (string key in map.Where(kv => lastSeen(kv.Value) < stale).Select(kv => kv.Key).ToList())
            map.Remove(key);
    }

    private static async Task AnnounceRdLoopAsync(UdpClient udp, Func<IReadOnlyList<int>> getPorts, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The address field is informational; receivers take the host address from the UDP
                // sender, not from this field.
                string localIp = GetLocalIpv4() ?? "0.0.0.0";
                string ports = string.Join(",", getPorts());
                string payload = $"{DiscoveryMagic}|{Environment.MachineName}|{localIp}|{BridgeTcpPort}|{ports}";
                byte[] data = Encoding.UTF8.GetBytes(payload);
                List<IPAddress> targets = GetSubnetBroadcastAddresses();

                foreach (IPAddress target in targets)
                {
                    // A failure on one target is ignored so the remaining broadcast addresses
                    // still get the packet.
                    try { await udp.SendAsync(data, data.Length, new IPEndPoint(target, DiscoveryPort)); }
                    catch { }
                }
            }
            catch (ObjectDisposedException) { break; }
            catch { }

            // Cancelling the token during the delay ends the loop without waiting out the 2
            // seconds.
            try { await Task.Delay(2000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static async Task AnnounceUsbLoopAsync(UdpClient udp, Func<CancellationToken, Task<IReadOnlyList<UsbDeviceItem>>> getDevices, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The source receives the loop token, so a stop can also cancel a slow device
                // query.
                IReadOnlyList<UsbDeviceItem> devices = await getDevices(ct).ConfigureAwait(false);
                if (devices is { Count: > 0 })
                {
                    string ip = GetLocalIpv4() ?? "0.0.0.0";
                    List<IPAddress> targets = GetSubnetBroadcastAddresses();
                    foreach (UsbDeviceItem device in devices)
                    {
                        // A state containing "Attached" becomes "In use by <client ip>" when the
                        // client address is known, otherwise "In use on another PC"; any other
                        // state is "Available".
                        string status = device.State.Contains("Attached", StringComparison.OrdinalIgnoreCase)
                            ? (string.IsNullOrWhiteSpace(device.ClientIpAddress) ? "In use on another PC" : "In use by " + device.ClientIpAddress)
                            : "Available";
                        // Pipes are replaced so the device name cannot split into extra fields and
                        // be cut short at the receiver.
                        string display = (device.Name + " [" + status + "]").Replace('|', '/');
                        string payload = $"{UsbDiscoveryMagic}|{Environment.MachineName}|{ip}|{device.BusId}|{device.VidPid}|{display}";
                        byte[] data = Encoding.UTF8.GetBytes(payload);
                        foreach (IPAddress target in targets)
                        {
                            try { await udp.SendAsync(data, data.Length, new IPEndPoint(target, DiscoveryPort)); }
                            catch { }
                        }
                    }
                }
            }
            catch (ObjectDisposedException) { break; }
            catch { }

            try { await Task.Delay(2000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ListenLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Passing the token lets cancellation end the wait even when no packet arrives.
                UdpReceiveResult result = await udp.ReceiveAsync(ct);
                ct.ThrowIfCancellationRequested();
                string text = Encoding.UTF8.GetString(result.Buffer);
                if (text.StartsWith(UsbDiscoveryMagic, StringComparison.Ordinal))
                {
                    UsbHostInfo? usb = ParseUsb(text, result.RemoteEndPoint);
                    if (usb is null) continue;
                    lock (_usbHosts)
                    {
                        // A host's later packet for the same bus id replaces the earlier entry and
                        // refreshes its timestamp.
                        string key = usb.IpAddress + "|" + usb.BusId;
                        usb.LastSeenUtc = DateTime.UtcNow;
                        _usbHosts[key] = usb;
                    }
                    HostsChanged?.Invoke();
                    continue;
                }

                // Any packet without the USB prefix is tried as remote-desktop; ParseRd returns
                // null for anything else, which is skipped silently.
                HostInfo? host = ParseRd(text, result.RemoteEndPoint);
                if (host is null) continue;
                lock (_rdHosts)
                {
                    // Key by IP:Port so multiple PCs sharing the same IP are all kept
                    string key = $"{host.IpAddress}:{host.BridgePort}";
                    host.LastSeenUtc = DateTime.UtcNow;
                    _rdHosts[key] = host;
                }
                HostsChanged?.Invoke();
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { }
        }
    }

    private static HostInfo? ParseRd(string text, IPEndPoint sender)
    {
        string[] parts = text.Split('|');
        // Extra trailing fields are allowed; only the first five are read.
        if (parts.Length < 5 || parts[0] != DiscoveryMagic) return null;
        if (!int.TryParse(parts[3], out int port) || port != BridgeTcpPort) return null;
        // Accepts only private-range IPv4 senders that are not one of this machine's own
        // addresses, so the host's own broadcasts are ignored.
        if (sender.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(sender.Address) || !IsPrivateLanIpv4(sender.Address) || IsLocalAddress(sender.Address)) return null;
        if (parts[1].Length is < 1 or > 64) return null;
        // Non-numeric entries become -1 and, like any value outside RdPortScanner's range, are
        // dropped; "abc, ,x" yields an empty array, which still produces a host.
        int[] rdPorts = parts[4].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out int n) ? n : -1).Where(n => n is >= RdPortScanner.FirstRdPort and <= RdPortScanner.LastRdPort).ToArray();
        return new HostInfo { MachineName = parts[1], IpAddress = sender.Address.ToString(), BridgePort = port, RdPorts = rdPorts };
    }

    private static UsbHostInfo? ParseUsb(string text, IPEndPoint sender)
    {
        string[] parts = text.Split('|');
        if (parts.Length < 6 || parts[0] != UsbDiscoveryMagic) return null;
        if (sender.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(sender.Address) || !IsPrivateLanIpv4(sender.Address) || IsLocalAddress(sender.Address)) return null;
        // The bus id must pass UsbipCli's format check and the name must be 1 to 64 characters;
        // otherwise the packet is dropped.
        if (parts[1].Length is < 1 or > 64 || !UsbipCli.IsValidBusId(parts[3])) return null;
        // The length caps bound what one packet can place in the table.
        if (parts[4].Length > 16 || parts[5].Length > 256) return null;
        return new UsbHostInfo { MachineName = parts[1], IpAddress = sender.Address.ToString(), BusId = parts[3], VidPid = parts[4], DeviceName = parts[5] };
    }

    /// <summary>
    /// Chooses the address in three passes of decreasing preference and returns null only when no
    /// interface that is up has a non-loopback IPv4.
    /// </summary>
    public static string? GetLocalIpv4()
    {
        List<NetworkInterface> interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                && ni.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel
                && !IsVirtualAdapter(ni))
            .ToList();

        // First pass: physical interfaces with an IPv4 default gateway (the actual LAN route).
        foreach (NetworkInterface ni in interfaces.Where(ni => ni.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211))
        {
            IPInterfaceProperties props = ni.GetIPProperties();
            if (props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.Any.Equals(g.Address)))
            {
                foreach (UnicastIPAddressInformation addr in props.UnicastAddresses)
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address) && IsPrivateLanIpv4(addr.Address))
                        return addr.Address.ToString();
            }
        }

        // Second pass: any non-virtual interface with a private LAN IPv4.
        foreach (NetworkInterface ni in interfaces)
            foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address) && IsPrivateLanIpv4(addr.Address))
                    return addr.Address.ToString();

        // Final fallback: first non-loopback IPv4 (may be virtual).
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // This pass skips the virtual, tunnel and private-range filters, so it can return a
            // VPN or other virtual adapter address.
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType is NetworkInterfaceType.Loopback) continue;
            foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address))
                    return addr.Address.ToString();
        }
        return null;
    }

    /// <summary>
    /// Matches substrings in the lower-cased name and description; any adapter whose text contains
    /// "virtual" counts.
    /// </summary>
    private static bool IsVirtualAdapter(NetworkInterface ni)
    {
        string name = (ni.Name + " " + ni.Description).ToLowerInvariant();
        return name.Contains("vethernet") || name.Contains("wsl") || name.Contains("vmware")
            || name.Contains("virtualbox") || name.Contains("virtual") || name.Contains("tailscale")
            || name.Contains("zerotier") || name.Contains("tap-") || name.Contains("host-only");
    }

    /// <summary>
    /// Both string overloads return false for text that does not parse as an IP address.
    /// </summary>
    public static bool IsLocalIpv4(string value) => IPAddress.TryParse(value, out IPAddress? address) && IsLocalAddress(address);
    public static bool IsPrivateLanIpv4(string value) => IPAddress.TryParse(value, out IPAddress? address) && IsPrivateLanIpv4(address);

    // RFC1918 private ranges + APIPA (169.254.0.0/16) + CGNAT (100.64.0.0/10).
    // Used as a sender filter so we don't accept other LAN broadcasts.
    public static bool IsPrivateLanIpv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = address.GetAddressBytes();
        // 10.0.0.0/8
        if (b[0] == 10) return true;
        // 172.16.0.0/12  (172.16.x.x – 172.31.x.x)
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        // 192.168.0.0/16
        if (b[0] == 192 && b[1] == 168) return true;
        // 169.254.0.0/16  (APIPA / Windows automatic private addressing — common on direct cables)
        if (b[0] == 169 && b[1] == 254) return true;
        // 100.64.0.0/10  (CGNAT shared address space)
        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;
        return false;
    }

    /// <summary>
    /// Compares against every unicast address on every interface, with no filter on interface
    /// state; an enumeration failure counts as not local.
    /// </summary>
    private static bool IsLocalAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(network => network.GetIPProperties().UnicastAddresses)
                .Any(item => item.Address.Equals(address));
        }
        catch { return false; }
    }

    public static List<IPAddress> GetSubnetBroadcastAddresses()
    {
        List<IPAddress> targets = new() { IPAddress.Broadcast };
        try
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                    && ni.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel
                    && !IsVirtualAdapter(ni)))
            {
                foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                {
                    // Addresses without a mask or outside the private ranges give no subnet
                    // target.
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(addr.Address) || !IsPrivateLanIpv4(addr.Address) || addr.IPv4Mask is null)
                        continue;
                    byte[] ipBytes = addr.Address.GetAddressBytes();
                    byte[] maskBytes = addr.IPv4Mask.GetAddressBytes();
                    byte[] broadcastBytes = new byte[4];
                    for (int i = 0; i < 4; i++) broadcastBytes[i] = (byte)(ipBytes[i] | ~maskBytes[i]);
                    targets.Add(new IPAddress(broadcastBytes));
                }
            }
        }
        catch { }
        // Interfaces on the same subnet produce the same address, so duplicates are removed to
        // avoid sending a packet twice.
        return targets.Distinct().ToList();
    }
}
