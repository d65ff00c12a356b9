using System.Text.Json;
using SelneVo.Models;
using SelneVo.Services;
using Xunit;

namespace SelneVo.Tests;

public class UsbSharingTests
{
    /// <summary>The usbipd stand-in's devices that are shared now, by bus id.</summary>
    private static string[] SharedBusIds() =>
        JsonDocument.Parse(File.ReadAllText(TestEnv.DevicesFile)).RootElement.GetProperty("Devices").EnumerateArray()
            .Where(d => d.GetProperty("PersistedGuid").ValueKind == JsonValueKind.String)
            .Select(d => d.GetProperty("BusId").GetString()!).ToArray();

    [Fact]
    public async Task ClientAttachesBothAnnouncedDevicesAndShutdownReleasesExactlyWhatEachSideOpened()
    {
        // Removes any leftover session file, so records from earlier tests cannot appear in this
        // one.
        TestEnv.ResetSession();
        // 1-1 starts unshared and 1-2 starts already shared. The Host must later unbind 1-1 only.
        TestEnv.WriteDevices(("1-1", "Morpho MSO 1300 E3", false), ("1-2", "USB Keyboard", true));
        var log = new List<string>();
        using (new NamespaceProcess(Path.Combine(TestEnv.Stubs, "usbipd.exe"), "server"))
        using (var coordinator = new BridgeCoordinator())
        {
            using (var peer = NamespaceProcess.Peer("usb", "UsbAny"))
            {
                // In UsbAny mode the Host announces both devices and leaves both shared.
                await peer.WaitForOutputAsync("USB Host ON: announcing 2 device(s)");
                Assert.Equal(new[] { "1-1", "1-2" }, SharedBusIds());
                coordinator.Log += m => { lock (log) log.Add(m); };
                await coordinator.UsbClient.StartDiscoveryAsync();
                // Waits until exactly two devices are discovered, all from the peer's address.
                var found = await TestEnv.WaitForAsync(() =>
                    coordinator.UsbClient.GetDiscoveredHosts() is { Count: 2 } d && d.All(x => x.IpAddress == TestEnv.PeerIp) ? d : null, "both devices");

                var gone = new UsbHostInfo { MachineName = "peer", IpAddress = TestEnv.PeerIp, BusId = "3-1", DeviceName = "gone", VidPid = "" };
                // A bus the host does not export makes the attach throw InvalidOperationException
                // and log that message.
                await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.UsbClient.AttachMultipleAsync(new[] { gone }));
                lock (log) Assert.Contains($"Host {TestEnv.PeerIp} does not currently export bus 3-1.", log);
                // A later host that is invalid stops the attach; the device attached before it stays on record for recovery.
                var invalid = new UsbHostInfo { MachineName = "peer", IpAddress = "not-an-ip", BusId = "1-2", DeviceName = "bad", VidPid = "" };
                // found[0] is attached before the invalid address fails. Its record alone stays in
                // the saved session.
                await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.UsbClient.AttachMultipleAsync(new[] { found[0], invalid }));
                Assert.Equal(found[0].BusId, Assert.Single(SessionState.Load().AttachedDevices).BusId);

                await coordinator.UsbClient.AttachMultipleAsync(found);
                Assert.Equal(new[] { "1-1", "1-2" }, SessionState.Load().AttachedDevices.Select(a => a.BusId).Order());
                var ports = await UsbipCli.GetAttachedDevicesAsync(CancellationToken.None);
                // The ports on record in the session must equal the ports usbip reports as
                // attached.
                Assert.Equal(coordinator.Session.AttachedDevices.Select(a => a.Port).Order(), ports.Records.Select(r => r.Port).Order());
                await TestEnv.WaitForAsync(() => coordinator.UsbClient.GetDiscoveredHosts().All(d => d.IsInUse) ? "" : null, "the devices shown in use");

                // The monitored first device's port goes away: only its record is dropped.
                int lost = coordinator.Session.AttachedDevices[0].Port;
                // Detaching a port behind the coordinator's back lets its monitor notice the loss.
                // It must log it and remove that one record, keeping the other.
                await UsbipCli.DetachPortAsync(lost, CancellationToken.None);
                await TestEnv.WaitForAsync(() => { lock (log) return log.Any(m => m.EndsWith($"no longer attached on port {lost}.")) ? "" : null; }, "the lost port reported");
                Assert.NotEqual(lost, Assert.Single(SessionState.Load().AttachedDevices).Port);

                // A successful shutdown detaches every port and deletes the session file, since
                // nothing is left to recover.
                Assert.True(await coordinator.ShutdownAllAsync());
                Assert.False(File.Exists(SessionState.SessionPath));
                Assert.Empty((await UsbipCli.GetAttachedDevicesAsync(CancellationToken.None)).ActivePorts);
            }
            // The Host stopped at the end of its input: it unbinds the device it bound, not the other.
            Assert.Equal(new[] { "1-2" }, SharedBusIds());
        }
    }

    [Fact]
    public async Task MorphoModeSharesOnlyTheMorphoDevice()
    {
        // Both devices start unshared. In UsbMorpho mode only the Morpho device is bound and
        // announced.
        TestEnv.WriteDevices(("1-1", "Morpho MSO 1300 E3", false), ("1-2", "USB Keyboard", false));
        using (var peer = NamespaceProcess.Peer("usb", "UsbMorpho"))
        {
            await peer.WaitForOutputAsync("USB Host ON: announcing 1 device(s)");
            Assert.Equal(new[] { "1-1" }, SharedBusIds());
        }
        // Once the peer stops, the device it bound is unbound again, so nothing stays shared.
        Assert.Empty(SharedBusIds());
    }

    [Fact]
    public async Task FailedDetachKeepsTheRecoveryRecord()
    {
        TestEnv.ResetSession();
        using var coordinator = new BridgeCoordinator();
        // Port 42 was never attached in this test, so its detach fails. ShutdownAllAsync then
        // returns false and keeps the record in the saved session.
        coordinator.Session.AttachedDevices.Add(new AttachedDeviceRecord { Port = 42, HostIp = TestEnv.PeerIp, BusId = "1-1" });

        Assert.False(await coordinator.ShutdownAllAsync());

        Assert.Equal(42, Assert.Single(SessionState.Load().AttachedDevices).Port);
        // Clears the record left behind on purpose, so later tests start empty.
        TestEnv.ResetSession();
    }

    [Fact]
    public async Task HostStopUnbindsOnlyWhatItBoundAndKeepsWhatFails()
    {
        TestEnv.WriteDevices(("1-1", "Morpho MSO 1300 E3", true), ("1-2", "USB Keyboard", true));
        // The session claims 1-2 and 9-9 as bound by this Host. 1-1 is shared but not claimed, and
        // 9-9 is not in the device list.
        var session = new SessionState { UsbHostBoundBusIds = { "1-2", "9-9" } };
        using var host = new UsbShareHostService { Session = session };

        // StopAsync unbinds 1-2 and leaves 1-1 alone. Unbinding 9-9 fails, so it returns false and
        // 9-9 stays in the record.
        Assert.False(await host.StopAsync());

        Assert.Equal(new[] { "1-1" }, SharedBusIds());
        Assert.Equal(new[] { "9-9" }, session.UsbHostBoundBusIds);
    }
}
