/*
 * Runs a mutual PIN handshake over a NetworkStream. The client sends the magic bytes, a version
 * byte, a big-endian target port and a 16-byte nonce. The server answers with its own nonce and an
 * HMAC proof; the client checks it and sends its own proof, and the server finally sends "OK" or
 * "NO". The key is PBKDF2-SHA256 over the PIN, salted with both nonces, so each connection gets a
 * fresh key. Call order is WriteRequestAsync then ReadResponseAsync on the client, and
 * ReadRequestAsync then WriteResponseAsync on the server.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelneVo.Services;

/// <summary>
/// PIN pairing for the bridge. The raw PIN is never transmitted;
/// both sides prove knowledge of it through mutual HMAC-SHA256 over fresh nonces.
/// </summary>
internal static class PairingAuth
{
    /// <summary>
    /// The server rejects any other version byte before reading further.
    /// </summary>
    private const byte ProtocolVersion       = 2;
    private const int NonceSize               = 16;
    private const int ProofSize               = 32;
    internal const int PrimaryKdfIterations   = 120_000;
    internal const int FallbackKdfIterations  = 10_000;

    /// <summary>Client: prove knowledge of the secret and verify the host's proof.</summary>

    public static async Task WriteRequestAsync(NetworkStream stream, string pin, int targetPort, CancellationToken ct)
    {
        // Validation measures the trimmed length, but the key is derived from the untrimmed
        // string, so both sides must enter exactly the same characters.
        if (!IsValidSecret(pin))
            throw new ArgumentException("Password / PIN must be 4–32 characters.");

        var clientNonce = RandomNumberGenerator.GetBytes(NonceSize);

        await stream.WriteAsync(Constants.HandshakeMagic, ct);
        await stream.WriteAsync(new[] { ProtocolVersion }, ct);
        // The port goes on the wire big-endian, e.g. 11100 (0x2B5C) as 0x2B then 0x5C.
        var portBytes = BitConverter.GetBytes((ushort)targetPort);
        if (BitConverter.IsLittleEndian) Array.Reverse(portBytes);
        await stream.WriteAsync(portBytes, ct);
        await stream.WriteAsync(clientNonce, ct);
        await stream.FlushAsync(ct);

        var serverNonce = await ReadExactAsync(stream, NonceSize, ct);
        var serverProof = await ReadExactAsync(stream, ProofSize, ct);
        // The key uses the primary iteration count first.
        var key = DeriveKey(pin, clientNonce, serverNonce);

        var expectedServer = CreateProof(key, "server", targetPort, clientNonce, serverNonce);
        // FixedTimeEquals compares without exiting early, and returns false on a length mismatch.
        if (!CryptographicOperations.FixedTimeEquals(serverProof, expectedServer))
        {
            // Accept a peer that derives its key with the faster fallback iteration count.
            var fallbackKey = DeriveKey(
                pin, clientNonce, serverNonce, FallbackKdfIterations);
            var fallbackProof = CreateProof(
                fallbackKey, "server", targetPort, clientNonce, serverNonce);
            // On a fallback match the client keeps the fallback key, so its own proof matches the
            // server's fallback check.
            if (CryptographicOperations.FixedTimeEquals(serverProof, fallbackProof))
                key = fallbackKey;
            else
                throw new InvalidDataException("Host authentication failed (wrong PIN or untrusted host). Check that the PIN matches the Host PC exactly.");
        }

        // The "client" label differs from "server", so the host's proof cannot be echoed back as
        // the client's.
        var clientProof = CreateProof(key, "client", targetPort, clientNonce, serverNonce);
        await stream.WriteAsync(clientProof, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Server: verify mutually. Returns true when PIN matches.</summary>

    public static async Task<(bool Ok, int TargetPort)> ReadRequestAsync(NetworkStream stream, string expectedPin, CancellationToken ct)
    {
        try
        {
            var magic = await ReadExactAsync(stream, 4, ct);
            // SequenceEqual also fails if HandshakeMagic is not exactly four bytes long.
            if (!magic.AsSpan().SequenceEqual(Constants.HandshakeMagic))
                return (false, 0);
            var version = await ReadExactAsync(stream, 1, ct);
            if (version[0] != ProtocolVersion)
                return (false, 0);
            var portBytes = await ReadExactAsync(stream, 2, ct);
            if (BitConverter.IsLittleEndian) Array.Reverse(portBytes);
            var port = BitConverter.ToUInt16(portBytes, 0);
            var clientNonce = await ReadExactAsync(stream, NonceSize, ct);
            // A fresh server nonce per connection means a client proof recorded from an earlier
            // session will not verify.
            var serverNonce = RandomNumberGenerator.GetBytes(NonceSize);
            var key = DeriveKey(expectedPin, clientNonce, serverNonce);

            var serverProof = CreateProof(key, "server", port, clientNonce, serverNonce);
            await stream.WriteAsync(serverNonce, ct);
            await stream.WriteAsync(serverProof, ct);
            await stream.FlushAsync(ct);

            var clientProof = await ReadExactAsync(stream, ProofSize, ct);
            var expectedClient = CreateProof(key, "client", port, clientNonce, serverNonce);
            if (CryptographicOperations.FixedTimeEquals(clientProof, expectedClient))
                return (true, port);

            // Also accept a client that derived its key with the fallback iteration count.
            var fallbackClient = CreateProof(
                DeriveKey(expectedPin, clientNonce, serverNonce, FallbackKdfIterations),
                "client", port, clientNonce, serverNonce);
            // The parsed port is returned even on failure; malformed headers and closed
            // connections yield port 0, and exceptions other than IOException propagate.
            return CryptographicOperations.FixedTimeEquals(clientProof, fallbackClient)
                ? (true, port)
                : (false, port);
        }
        catch (IOException) { return (false, 0); }
    }

    /// <summary>Server: send OK or NO to the client.</summary>

    public static async Task WriteResponseAsync(NetworkStream stream, bool ok, CancellationToken ct)
    {
        var payload = Encoding.ASCII.GetBytes(ok ? "OK" : "NO");
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Client: wait for OK/NO from the peer.</summary>

    public static async Task<bool> ReadResponseAsync(NetworkStream stream, CancellationToken ct)
    {
        // Any two bytes other than "OK", including "NO", count as rejection.
        var buf = await ReadExactAsync(stream, 2, ct);
        return Encoding.ASCII.GetString(buf) == "OK";
    }

    public static bool IsValidSecret(string? secret)
    {
        // For example "  12  " trims to length 2 and fails; null or whitespace fails at once.
        if (string.IsNullOrWhiteSpace(secret)) return false;
        var length = secret.Trim().Length;
        return length >= 4 && length <= 32;
    }

    /// <summary>Validates the Password / PIN secret.</summary>

    public static bool IsValidPin(string? pin) => IsValidSecret(pin);

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so it loops; a zero-byte read means the peer
    /// closed the stream.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int count, CancellationToken ct)
    {
        var buf = new byte[count]; var offset = 0;
        while (offset < count)
        {
            var n = await stream.ReadAsync(buf.AsMemory(offset, count - offset), ct);
            if (n == 0) throw new IOException("Connection closed during handshake.");
            offset += n;
        }
        return buf;
    }

    /// <summary>
    /// The salt is the client nonce followed by the server nonce, 32 bytes. The 32-byte output
    /// (ProofSize) becomes the HMAC key.
    /// </summary>
    private static byte[] DeriveKey(
        string pin,
        byte[] clientNonce,
        byte[] serverNonce,
        int iterations = PrimaryKdfIterations)
    {
        var salt = new byte[clientNonce.Length + serverNonce.Length];
        Buffer.BlockCopy(clientNonce, 0, salt, 0, clientNonce.Length);
        Buffer.BlockCopy(serverNonce, 0, salt, clientNonce.Length, serverNonce.Length);
        return Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, ProofSize);
    }

    /// <summary>
    /// The transcript is the ASCII role, the port high byte then low byte, then both nonces; for
    /// "server" that is 6+2+16+16 = 40 bytes.
    /// </summary>
    private static byte[] CreateProof(byte[] key, string role, int port, byte[] clientNonce, byte[] serverNonce)
    {
        var roleBytes = Encoding.ASCII.GetBytes(role);
        var transcript = new byte[roleBytes.Length + 2 + clientNonce.Length + serverNonce.Length];
        Buffer.BlockCopy(roleBytes, 0, transcript, 0, roleBytes.Length);
        transcript[roleBytes.Length] = (byte)(port >> 8);
        transcript[roleBytes.Length + 1] = (byte)port;
        Buffer.BlockCopy(clientNonce, 0, transcript, roleBytes.Length + 2, clientNonce.Length);
        Buffer.BlockCopy(serverNonce, 0, transcript, roleBytes.Length + 2 + clientNonce.Length, serverNonce.Length);
        return HMACSHA256.HashData(key, transcript);
    }
}
