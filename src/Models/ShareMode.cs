namespace SelneVo.Models;

/// <summary>
/// Visibility filter for the host: which USB devices the host pushes to connected peers.
/// </summary>
public enum ShareMode
{
    RdBridge = 0,

    UsbMorpho = 1,

    /// <summary>Share every USB device attached to the host.</summary>
    UsbAny = 2,

    SmartQueue = 3,

    PenDriveBroadcaster = 4,
}
