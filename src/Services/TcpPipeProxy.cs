/*
 * Relays bytes both ways between two TCP streams and opens listeners on loopback or on all
 * interfaces. PipeSocketsAsync takes both clients' streams, disposes them afterwards and hands
 * them to PipeAsync, which runs two copy loops under one linked token and cancels the survivor
 * once either ends.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SelneVo.Services;

internal static class TcpPipeProxy
{
    public static async Task PipeAsync(NetworkStream a, NetworkStream b, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

        Task t1 = CopyAsync(a, b, linked.Token);
        Task t2 = CopyAsync(b, a, linked.Token);
        // Whichever direction ends first, by end of stream, error or cancellation, stops the whole
        // pipe.
        await Task.WhenAny(t1, t2);
        linked.Cancel();
        try
        {
            // Awaiting both keeps either loop from still using a stream when the caller disposes
            // it; any failure is discarded.
            await Task.WhenAll(t1, t2);
        }
        catch { /* ignore */ }
    }

    public static async Task PipeSocketsAsync(TcpClient a, TcpClient b, CancellationToken ct)
    {
        NetworkStream sa = a.GetStream();
        await using (sa)
        {
            NetworkStream sb = b.GetStream();
            await using (sb)
                await PipeAsync(sa, sb, ct);
        }
    }

    static async Task CopyAsync(NetworkStream from, NetworkStream to, CancellationToken ct)
    {
        byte[] buffer = new byte[8192];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int n = await from.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                // Zero bytes means the sender closed its side.
                if (n == 0) break;
                await to.WriteAsync(buffer.AsMemory(0, n), ct);
                await to.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { /* expected */ }
        catch (IOException) { /* peer closed */ }
        catch (ObjectDisposedException) { /* shutdown */ }
    }

    public static TcpListener CreateLoopbackListener(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port) { Server = { ExclusiveAddressUse = true } };
        listener.Start();
        return listener;
    }

    public static TcpListener CreateAnyListener(int port)
    {
        // Unlike the loopback listener, this accepts connections on every interface.
        var listener = new TcpListener(IPAddress.Any, port) { Server = { ExclusiveAddressUse = true } };
        listener.Start();
        return listener;
    }
}
