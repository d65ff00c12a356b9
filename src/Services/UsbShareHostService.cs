/*
 * Shares this PC's USB devices over USB/IP. StartAsync lists the devices usbipd-win reports, keeps
 * those the mode selects, binds the ones not yet shared and starts announcing the shared ones.
 * Each bus id is written to Session before its bind runs, so a crash mid-bind still leaves it for
 * Cleanup. StopAsync unbinds only the recorded ids and keeps any that fail.
 */
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// USB Host: shares the local devices that the mode selects with usbipd-win and announces them on
/// the LAN. Only the devices it bound itself are unbound on stop; their bus ids are kept in
/// SessionState so a crash can be cleaned up later.
/// </summary>
internal sealed class UsbShareHostService : IDisposable
{
    private readonly LanDiscovery _discovery = new();
    private bool _announcing;

    public SessionState Session { get; set; } = null!;
    public event Action<string>? Log;

    public async Task StartAsync(ShareMode mode, CancellationToken ct = default)
    {
        if (mode is not (ShareMode.UsbMorpho or ShareMode.UsbAny))
            throw new InvalidOperationException("USB Host needs a USB share mode.");
        if (!UsbipCli.IsUsbipdInstalled()) throw new InvalidOperationException(UsbipCli.HostInstallHint);
        if (Session == null) throw new InvalidOperationException("Safe USB session tracking is unavailable.");

        // UsbAny keeps every device, while UsbMorpho keeps those whose name contains that word,
        // ignoring case.
        IReadOnlyList<UsbDeviceItem> devices = Select(await UsbipCli.GetLocalDevicesAsync(ct), mode);
        if (devices.Count == 0)
            throw new InvalidOperationException(mode == ShareMode.UsbMorpho
                ? "No Morpho fingerprint device is connected to this PC."
                : "No USB device is connected to this PC.");

        // Devices already Shared or Attached are never recorded, so stopping doesn't unbind
        // sharing set up outside this run.
        foreach (UsbDeviceItem device in devices.Where(d => d.State == "Not shared"))
        {
            // The Contains check skips an id already recorded, for example one left over from a
            // crash.
            if (!Session.UsbHostBoundBusIds.Contains(device.BusId))
                Session.UsbHostBoundBusIds.Add(device.BusId);
            Session.Save();
            var bind = await UsbipCli.BindAsync(device.BusId, ct);
            if (bind.Ok)
            {
                Log?.Invoke($"Shared {device.BusId} ({device.Name}).");
                continue;
            }
            // A bind that timed out may still finish, so its id stays recorded for unbinding; only
            // a clear failure is forgotten.
            if (!bind.CompletionUncertain)
            {
                Session.UsbHostBoundBusIds.Remove(device.BusId);
                Session.Save();
            }
            Log?.Invoke($"Could not share {device.BusId} ({device.Name}): {bind.Output}");
        }

        // The announcer gets a query instead of a list, so the announced devices can follow later
        // changes; devices that are "Not shared" are left out.
        await _discovery.StartAnnouncingUsbMultipleAsync(async token =>
            Select(await UsbipCli.GetLocalDevicesAsync(token), mode).Where(d => d.State != "Not shared").ToList());
        _announcing = true;
        Log?.Invoke($"USB Host ON: announcing {devices.Count} device(s) on the LAN (USB/IP TCP {UsbipCli.UsbipPort}).");
    }

    private static IReadOnlyList<UsbDeviceItem> Select(IReadOnlyList<UsbDeviceItem> devices, ShareMode mode) =>
        mode == ShareMode.UsbMorpho
            ? devices.Where(d => d.Name.Contains("Morpho", StringComparison.OrdinalIgnoreCase)).ToList()
            : devices;

    /// <summary>Stops announcing and unbinds exactly the recorded bus ids. False when any stays bound.</summary>
    public async Task<bool> StopAsync()
    {
        await _discovery.StopAsync();
        if (_announcing) Log?.Invoke("USB Host announcing OFF.");
        _announcing = false;
        if (Session == null || Session.UsbHostBoundBusIds.Count == 0) return true;

        bool clean = true;
        // Loops over a copy because successful ids are removed during the loop; failed ids stay
        // and are saved for a later retry.
        foreach (string busId in Session.UsbHostBoundBusIds.ToList())
        {
            // CancellationToken.None lets each unbind use its full 30 s limit.
            var unbind = await UsbipCli.UnbindAsync(busId, CancellationToken.None);
            if (unbind.Ok)
            {
                Session.UsbHostBoundBusIds.Remove(busId);
                Log?.Invoke($"Stopped sharing {busId}.");
            }
            else
            {
                clean = false;
                Log?.Invoke($"Unbind of {busId} failed: {unbind.Output}");
            }
        }
        Session.Save();
        return clean;
    }

    /// <summary>Synchronous stop for process exit: stops announcing only.</summary>
    public void StopInProcess()
    {
        // Recorded devices stay bound here, and their ids remain in Session for Cleanup on a later
        // run.
        _discovery.StopInProcess();
        _announcing = false;
    }

    public void Dispose() => StopInProcess();
}
