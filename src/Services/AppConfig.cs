using System;
using System.IO;
using System.Text.Json;
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// Local preferences for launcher convenience (last Share Mode/Role, saved password). Saved as JSON in
/// %LOCALAPPDATA%\SelneVo\config.json.
/// </summary>
public sealed class AppConfig
{
    private static readonly object FileGate = new();

    /// <summary>The last selected sharing mode (defaults to RD Bridge).</summary>
    public ShareMode LastShareMode { get; set; } = ShareMode.RdBridge;
    /// <summary>The last selected role (defaults to Host Share).</summary>
    public AppMode LastRole { get; set; } = AppMode.Host;
    /// <summary>The last saved password, or null if none.</summary>
    public string? SavedPassword { get; set; }
    /// <summary>Whether to remember/save the password across sessions (defaults to true).</summary>
    public bool RememberPassword { get; set; } = true;
    /// <summary>Whether to automatically start the Host role when the app opens.</summary>
    public bool AutoStartHostOnLaunch { get; set; } = false;

    public bool FullTrustEnabled { get; set; } = false;
    public string? TrustedHostMachineName { get; set; }
    public string? TrustedHostIp { get; set; }
    public int TrustedHostPort { get; set; } = HostBridgeService.BridgePort;
    public string? TrustedPassword { get; set; }
    /// <summary>Whether to automatically reconnect using the saved Full-Trust profile on app start.</summary>
    public bool AutoConnectOnLaunch { get; set; } = false;

    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelneVo");
    private static readonly string FilePath = Path.Combine(Dir, "config.json");

    /// <summary>Path to the config file.</summary>
    public static string ConfigPath => FilePath;

    public static AppConfig Load()
    {
        lock (FileGate)
        {
            try
            {
                if (!File.Exists(FilePath)) return new AppConfig();
                string json = File.ReadAllText(FilePath);
                return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
            catch
            {
                return new AppConfig(); // corrupt or unreadable — start with defaults
            }
        }
    }

    /// <summary>
    /// Writes the latest configuration through a temporary file so an existing good file is never
    /// replaced with a partial document.
    /// </summary>
    public bool Save()
    {
        lock (FileGate)
        {
            string? tempPath = null;
            try
            {
                Directory.CreateDirectory(Dir);
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                tempPath = FilePath + ".new";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, FilePath, overwrite: true);
                return true;
            }
            catch
            {
                return false; // preferences are convenience only; a write failure doesn't disturb sessions
            }
            finally
            {
                try { if (tempPath is not null && File.Exists(tempPath)) File.Delete(tempPath); }
                catch { /* best-effort stale file cleanup */ }
            }
        }
    }
}
