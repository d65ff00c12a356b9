namespace SelneVo.Models;

/// <summary>A remote USB device attached on a local USB/IP port.</summary>
public sealed class AttachedDeviceRecord
{
    public int Port { get; set; }
    public string HostIp { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string BusId { get; set; } = "";
    public string DeviceName { get; set; } = "";
}
