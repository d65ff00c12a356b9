namespace SelneVo.Models;

/// <summary>A USB device of this PC as usbipd-win reports it.</summary>
public sealed class UsbDeviceItem
{
    public required string BusId { get; init; }
    public required string VidPid { get; init; }
    public required string Name { get; init; }
    /// <summary>"Not shared", "Shared" or "Attached".</summary>
    public required string State { get; init; }
    /// <summary>The Client PC using the device, when attached.</summary>
    public string? ClientIpAddress { get; init; }
}
