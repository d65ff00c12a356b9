namespace SelneVo.Models;

/// <summary>
/// Names six device kinds, which take the implicit values zero through five.
/// </summary>
public enum DeviceCategory
{
    Printer,
    Scanner,
    Biometric,
    PlotterOrCutter,
    SmartCardOrDongle,
    Other,
}
