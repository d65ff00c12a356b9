using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelneVo.Models;

/// <summary>
/// What this app opened and must release even after a crash: attached USB ports, USB devices the
/// Host bound and a paused local RD service. Saved as JSON in %LOCALAPPDATA%\SelneVo\session.json.
/// </summary>
public sealed class SessionState
{
    private static readonly object FileGate = new();
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneVo");
    private static readonly string FilePath = Path.Combine(Dir, "session.json");

    public static string SessionPath => FilePath;

    public List<AttachedDeviceRecord> AttachedDevices { get; set; } = new();
    public bool UsbClientAttached { get; set; }
    public bool UsbClientAttachPending { get; set; }
    public int? UsbClientPendingProcessId { get; set; }
    public int? UsbClientPort { get; set; }
    public string? UsbClientHostIp { get; set; }
    public string? UsbClientBusId { get; set; }

    /// <summary>Bus ids the USB Host bound itself; only these are unbound on stop.</summary>
    public List<string> UsbHostBoundBusIds { get; set; } = new();

    public string? RdClientPausedServiceName { get; set; }
    public bool RdClientServiceRestartPending { get; set; }
    public int? RdClientServiceCommandProcessId { get; set; }

    [JsonIgnore]
    public bool HasPendingRdRestore => RdClientServiceRestartPending || !string.IsNullOrEmpty(RdClientPausedServiceName);

    [JsonIgnore]
    public bool HasPendingRecovery => AttachedDevices.Count > 0 || UsbClientAttached || UsbClientAttachPending
        || UsbClientPort is not null || UsbHostBoundBusIds.Count > 0 || HasPendingRdRestore;

    [JsonIgnore]
    public bool IsClean => !HasPendingRecovery;

    public static SessionState Load()
    {
        lock (FileGate)
        {
            try
            {
                if (!File.Exists(FilePath)) return new SessionState();
                return JsonSerializer.Deserialize<SessionState>(File.ReadAllText(FilePath)) ?? new SessionState();
            }
            catch
            {
                return new SessionState(); // corrupt or unreadable — nothing to recover
            }
        }
    }

    /// <summary>Writes through a temporary file so a good record is never replaced with a partial one.</summary>
    public bool Save()
    {
        lock (FileGate)
        {
            string tempPath = FilePath + ".new";
            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(tempPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tempPath, FilePath, overwrite: true);
                return true;
            }
            catch
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return false;
            }
        }
    }

    /// <summary>Deletes the record when nothing is left to release; a pending record stays.</summary>
    public bool DeleteIfClean()
    {
        lock (FileGate)
        {
            if (!IsClean) return false;
            try { File.Delete(FilePath); return true; }
            catch { return false; }
        }
    }
}
