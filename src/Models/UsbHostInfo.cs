using System.ComponentModel;

namespace SelneVo.Models;

/// <summary>
/// A USB device exported by a remote RdBridge host, with its origin machine attached.
/// Implements <see cref="INotifyPropertyChanged"/> so WPF checkboxes can keep their
/// <see cref="IsSelected"/> state in sync with the client UI.
/// </summary>
public sealed class UsbHostInfo : INotifyPropertyChanged
{
    public required string MachineName { get; init; }
    public required string IpAddress { get; init; }
    public required string BusId { get; init; }
    public required string DeviceName { get; init; }
    public required string VidPid { get; init; }

    /// <summary>
    /// True if usbipd already reports the device as "In Use" — either by another
    /// attached client or by our own previous session.
    /// </summary>
    public bool IsInUse => DeviceName.Contains("[In use", StringComparison.OrdinalIgnoreCase);

    /// <summary>Last time this entry was seen.</summary>
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;

    private bool _isSelected;

    /// <summary>
    /// Selection state of this device in the client UI.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Display => $"{MachineName} ({IpAddress}) — {BusId} {DeviceName}";

    public override string ToString() => Display;
}
