namespace SelneVo.Services;

internal static class Constants
{
    /// <summary>First bytes of every bridge handshake.</summary>
    public static readonly byte[] HandshakeMagic = "SVBR"u8.ToArray();
}
