using System.Net;
using System.Net.Sockets;
using System.Text;
using SelneVo.Models;
using SelneVo.Services;
using Xunit;

namespace SelneVo.Tests;

public class RdBridgeTests
{
    [Fact]
    public async Task ClientForwardsLocalRdPortToTheDiscoveredHostOnlyWithTheRightPin()
    {
        using var peer = NamespaceProcess.Peer("rd", "2468");
        // The peer prints this once its Host has started, so discovery does not begin before the
        // announcement exists.
        await peer.WaitForOutputAsync("RD Host ON");
        var log = new List<string>();
        using var client = new ClientBridgeService { Session = new SessionState() };
        client.Log += m => { lock (log) log.Add(m); };
        await client.StartDiscoveryAsync();

        HostInfo host = await TestEnv.WaitForAsync(
            () => client.GetDiscoveredHosts().FirstOrDefault(h => h.IpAddress == TestEnv.PeerIp), "the RD Host's announcement");
        // The announcement must carry the bridge port 27000 and the single RD port 11100 of the
        // peer's echo service.
        Assert.Equal(27000, host.BridgePort);
        Assert.Equal(new[] { 11100 }, host.RdPorts);

        await client.StartForwardingAsync(host, "2468");
        using (var rd = new TcpClient())
        {
            await rd.ConnectAsync(IPAddress.Loopback, 11100);
            await rd.GetStream().WriteAsync(Encoding.ASCII.GetBytes("capture"));
            // The echoed bytes come back through the forwarder, so the local port reached the
            // peer's RD service.
            Assert.Equal("capture", await BridgeTransportTests.ReadAsync(rd, 7));
        }
        await peer.WaitForOutputAsync("connected to RD port 11100");

        // Restarting with the wrong PIN still accepts a local connection, but it is closed with no
        // data (a read returns 0). The client logs the failure and the peer reports it.
        await client.StartForwardingAsync(host, "1357");
        using (var rd = new TcpClient())
        {
            await rd.ConnectAsync(IPAddress.Loopback, 11100);
            await rd.GetStream().WriteAsync(Encoding.ASCII.GetBytes("capture"));
            Assert.Equal(0, await rd.GetStream().ReadAsync(new byte[7]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        lock (log) Assert.Contains(log, m => m.Contains("Host authentication failed (wrong PIN"));
        await peer.WaitForOutputAsync("wrong PIN");

        await client.StopForwardingAsync();
        // Binding 11100 succeeds only if StopForwardingAsync released the local port; Start throws
        // otherwise.
        var free = new TcpListener(IPAddress.Loopback, 11100);
        free.Start();
        free.Stop();
        await client.StopDiscoveryAsync();
    }
}
