/*
 * These tests check that AppConfig round-trips its fields through its file and falls back to
 * defaults when the file is corrupt. They also check how each recorded resource in SessionState
 * sets its recovery flags, and that DeleteIfClean removes the session file only once nothing is
 * left to recover.
 */
using SelneVo.Models;
using SelneVo.Services;
using Xunit;

namespace SelneVo.Tests;

public class PreferencesAndSessionTests
{
    [Fact]
    public void PreferencesSurviveSaveAndLoad_AndACorruptFileGivesDefaults()
    {
        var config = new AppConfig { LastShareMode = ShareMode.UsbAny, LastRole = AppMode.Both, SavedPassword = "2468", FullTrustEnabled = true, TrustedHostIp = "10.0.0.9" };
        Assert.True(config.Save());
        // The config file must land under the temporary test root, so the user's own settings are
        // never touched.
        Assert.StartsWith(TestEnv.Root, AppConfig.ConfigPath);

        AppConfig loaded = AppConfig.Load();
        Assert.Equal((ShareMode.UsbAny, AppMode.Both, "2468", true, "10.0.0.9"),
            (loaded.LastShareMode, loaded.LastRole, loaded.SavedPassword, loaded.FullTrustEnabled, loaded.TrustedHostIp));

        // Text that is not valid JSON makes Load return a fresh config with defaults: RdBridge,
        // Host and no saved password.
        File.WriteAllText(AppConfig.ConfigPath, "{ not json");
        AppConfig defaults = AppConfig.Load();
        Assert.Equal((ShareMode.RdBridge, AppMode.Host, null), (defaults.LastShareMode, defaults.LastRole, defaults.SavedPassword));
    }

    [Fact]
    public void EachOpenedResourceCountsAsPendingRecovery()
    {
        // A new SessionState holds nothing, so it is clean. Each line below adds exactly one
        // resource and expects recovery to be pending.
        Assert.True(new SessionState().IsClean);
        Assert.True(new SessionState { AttachedDevices = { new AttachedDeviceRecord { Port = 1 } } }.HasPendingRecovery);
        Assert.True(new SessionState { UsbClientPort = 1 }.HasPendingRecovery);
        Assert.True(new SessionState { UsbHostBoundBusIds = { "1-1" } }.HasPendingRecovery);
        var paused = new SessionState { RdClientPausedServiceName = "Idemia_L1RD_Service" };
        // A paused RD service counts both as an RD restore and as general pending recovery.
        Assert.True(paused.HasPendingRdRestore && paused.HasPendingRecovery && !paused.IsClean);
    }

    [Fact]
    public void DeleteIfCleanKeepsAPendingRecordAndDeletesAClearedOne()
    {
        var session = new SessionState { UsbHostBoundBusIds = { "1-1" } };
        Assert.True(session.Save());

        // While a bound bus id is recorded, DeleteIfClean returns false and leaves the saved file
        // readable by Load.
        Assert.False(session.DeleteIfClean());
        Assert.Equal(new[] { "1-1" }, SessionState.Load().UsbHostBoundBusIds);

        session.UsbHostBoundBusIds.Clear();
        // Once the list is emptied, the same call deletes the file and returns true.
        Assert.True(session.DeleteIfClean());
        Assert.False(File.Exists(SessionState.SessionPath));
    }
}
