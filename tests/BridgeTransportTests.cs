/*
 * These tests check the pairing handshake and the socket pipe over real loopback TCP connections.
 * ConnectPairAsync gives each test a connected client/server pair. HandshakeAsync runs the host's
 * ReadRequestAsync and the client's WriteRequestAsync at the same time over one pair, then returns
 * the client's exception (if any) and the host's (Ok, Port) verdict. The pipe test chains two
 * pairs so that bytes written at one outer end must cross TcpPipeProxy to reach the other.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelneVo.Services;
using Xunit;

namespace SelneVo.Tests;

public class BridgeTransportTests
{
    /// <summary>A connected client/server socket pair over loopback.</summary>
    private static async Task<(TcpClient Client, TcpClient Server)> ConnectPairAsync()
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint for the
        // connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        TcpClient server = await listener.AcceptTcpClientAsync();
        // Only one connection is needed, so the listener stops after one accept; the accepted
        // socket stays open.
        listener.Stop();
        return (client, server);
    }

    private static async Task<(Exception? ClientError, (bool Ok, int Port) Server)> HandshakeAsync(string clientPin, string hostPin)
    {
        var (client, server) = await ConnectPairAsync();
        using (client)
        using (server)
        {
            // The host read starts without being awaited so it runs while the client writes. The
            // client side also reads the host's answer, as the wrong-PIN test shows, so awaiting
            // either side alone would leave it waiting for the other.
            var serverSide = PairingAuth.ReadRequestAsync(server.GetStream(), hostPin, CancellationToken.None);
            // Record.ExceptionAsync returns the thrown exception, or null on success, instead of
            // failing the test here.
            Exception? error = await Record.ExceptionAsync(() => PairingAuth.WriteRequestAsync(client.GetStream(), clientPin, 11105, CancellationToken.None));
            // On a client failure, closing the client's socket ends the connection, so the host's
            // pending read can finish rather than waiting on an open socket.
            if (error is not null) client.Close();
            return (error, await serverSide);
        }
    }

    [Fact]
    public async Task RightPinAgreesOnBothSidesAndCarriesThePort()
    {
        var (error, server) = await HandshakeAsync("2468", "2468");
        Assert.Null(error);
        // 11105 is the port passed by the client in HandshakeAsync, so the host must have read it
        // from the request.
        Assert.Equal((true, 11105), server);
    }

    [Fact]
    public async Task WrongPinMakesTheClientThrowAndTheServerRefuse()
    {
        var (error, server) = await HandshakeAsync("1357", "2468");
        Assert.IsType<InvalidDataException>(error);
        Assert.Contains("Host authentication failed", error!.Message);
        // With PIN 1357 against host PIN 2468, the host reports Ok false, and the client throws.
        Assert.False(server.Ok);
    }

    [Fact]
    public async Task TooShortPinIsRefusedBeforeAnythingIsSent()
    {
        var (client, server) = await ConnectPairAsync();
        using (client)
        using (server)
            await Assert.ThrowsAsync<ArgumentException>(() => PairingAuth.WriteRequestAsync(client.GetStream(), "12", 11100, CancellationToken.None));
        // A padded single digit is rejected, just as the two-character "12" above is.
        Assert.False(PairingAuth.IsValidPin("   7 "));
    }

    [Fact]
    public async Task PipeCarriesBytesBothWaysAndClosingOneSideTearsDownBoth()
    {
        var (left, leftInner) = await ConnectPairAsync();
        var (rightInner, right) = await ConnectPairAsync();
        // The data path is left → leftInner → pipe → rightInner → right, and the reverse for
        // replies.
        Task pipe = TcpPipeProxy.PipeSocketsAsync(leftInner, rightInner, CancellationToken.None);

        await left.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
        Assert.Equal("ping", await ReadAsync(right, 4));
        await right.GetStream().WriteAsync(Encoding.ASCII.GetBytes("pong"));
        Assert.Equal("pong", await ReadAsync(left, 4));

        // Closing one outer end must complete the pipe task within 5 s. The read of 0 bytes then
        // shows that the far end saw end of stream.
        left.Close();
        await pipe.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, await right.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        right.Close();
    }

    internal static async Task<string> ReadAsync(TcpClient client, int count)
    {
        byte[] buffer = new byte[count];
        // ReadExactlyAsync waits for all count bytes. The 10 s limit makes a stalled connection
        // fail the test instead of hanging it.
        await client.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.ASCII.GetString(buffer);
    }
}
