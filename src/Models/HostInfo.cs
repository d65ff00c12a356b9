namespace SelneVo.Models;

/// <summary>An RD Host found by LAN discovery: its bridge port and the RD ports it serves.</summary>
public sealed class HostInfo
{
    public required string MachineName { get; init; }
    public required string IpAddress { get; init; }
    public required int BridgePort { get; init; }
    public required IReadOnlyList<int> RdPorts { get; init; }

    /// <summary>Last time this Host announced itself.</summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;

    public override string ToString() => $"{MachineName} ({IpAddress}) — RD ports {string.Join(", ", RdPorts)}";
}
