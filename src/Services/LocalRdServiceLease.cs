/*
 * Temporarily stops one specific local Windows service that listens on the first RD port, and
 * later restarts it. A restore record is kept in the session so the restart can still happen after
 * a crash or on a later run. PauseIfNeededAsync checks the port and first finishes any earlier
 * pending restore. It then verifies both the listener and the service's registry entry, saves the
 * restore intent, issues an elevated sc.exe stop, and waits until the listener is gone.
 * RestoreIfNeededAsync reads that record back, restarts the service, and clears the record only
 * once the listener is seen again.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelneVo.Models;

namespace SelneVo.Services;

internal static class LocalRdServiceLease
{
    /// <summary>
    /// The three identity constants must agree: sc.exe commands target ServiceName, and
    /// IsExpectedServiceRegistration reads this registry key and compares its DisplayName to
    /// ServiceDisplayName.
    /// </summary>
    private const string ServiceName = "Idemia_L1RD_Service";
    private const string ServiceDisplayName = "Idemia L1 RD Service";
    private const string ServiceRegistryPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Idemia_L1RD_Service";

    public static async Task PauseIfNeededAsync(
        SessionState session,
        IEnumerable<int> ports,
        Action<string>? log,
        CancellationToken ct)
    {
        // Only the first RD port matters; an empty or unrelated port list returns without touching
        // the service.
        if (!ports.Contains(RdPortScanner.FirstRdPort))
            return;

        // The process name and PID are used only to build the refusal message at the end.
        var (inUse, procName, pid) = RdPortScanner.GetPortListenerInfo(RdPortScanner.FirstRdPort);
        if (!inUse)
            return;

        // A null session is tolerated when the port is free, because these earlier checks return
        // first.
        if (session is null)
            throw new InvalidOperationException("Local RD restore tracking is unavailable.");

        // An earlier pause is restored first, with CancellationToken.None so caller cancellation
        // cannot interrupt a restart halfway; if it stays pending, pausing again is refused so its
        // record is not overwritten.
        if (session.HasPendingRdRestore && !await RestoreIfNeededAsync(session, log, CancellationToken.None))
        {
            throw new InvalidOperationException(
                "A previous local IDEMIA RD restart is still pending. Retry from Cleanup & Restore.");
        }

        if (RdPortScanner.IsVerifiedIdemiaL1Listener(RdPortScanner.FirstRdPort) &&
            IsExpectedServiceRegistration())
        {
            // ── Pause only the exact IDEMIA listener that actually owns port 11100 ───
            session.RdClientPausedServiceName     = ServiceName;
            // The intent is persisted before anything is stopped, so RestoreIfNeededAsync can
            // restart the service even if the process dies right after the stop.
            session.RdClientServiceRestartPending = true;
            session.RdClientServiceCommandProcessId = null;
            if (!session.Save())
            {
                // Nothing has been stopped yet, so the in-memory flags are rolled back to match
                // what is on disk.
                ClearRestartRecordInMemory(session);
                throw new InvalidOperationException(
                    "The local IDEMIA RD service was not paused because the restore intent could not be saved.");
            }

            log?.Invoke("The verified local IDEMIA L1 RD service owns port 11100. Temporarily pausing only that service…");
            var stop = await RunServiceCommandAsync("stop", ct);
            // The elevated command's process id is stored so a later restore will not issue a
            // start while this stop may still be running.
            session.RdClientServiceCommandProcessId = stop.RunningProcessId;
            session.Save();
            // Throws only if the command failed, its completion is certain, its process has
            // exited, and the listener is still present; otherwise it falls through to the wait.
            if (!stop.Ok && !stop.CompletionUncertain
                && !UsbipCli.IsProcessRunning(stop.RunningProcessId)
                && RdPortScanner.IsVerifiedIdemiaL1Listener(RdPortScanner.FirstRdPort))
            {
                throw new InvalidOperationException(
                    "IDEMIA L1 RD service stop/UAC failed: " + stop.Output);
            }

            // Polls every 250 ms for up to 25 seconds until the verified listener is gone.
            var stopped = await WaitForStateAsync(false, TimeSpan.FromSeconds(25), ct);
            if (!stopped)
            {
                throw new InvalidOperationException(
                    "The IDEMIA L1 RD service did not release port 11100. Its restore record was preserved.");
            }

            // The paused name and pending flag stay set; only the finished command's process id is
            // cleared.
            session.RdClientServiceCommandProcessId = null;
            session.Save();
            log?.Invoke("Local IDEMIA L1 RD service paused. Its original running state is recorded for restoration.");
            return;
        }

        // Some foreign/stale handle still owns 11100 — refuse so the user can stop the right app.
        var who = string.IsNullOrWhiteSpace(procName)
            ? (pid.HasValue ? $"PID {pid}" : "a local service")
            : $"'{procName}' (PID {pid})";

        // With an empty process name and PID 4321 the text reads "PID 4321"; with neither value it
        // reads "a local service".
        throw new InvalidOperationException(
            $"Port 11100 is in use on this PC by {who}.\n\n" +
            "To use RD Client mode:\n" +
            "1. Right-click SelneVo and choose 'Run as administrator', OR\n" +
            "2. Open Services.msc and stop the local RD service temporarily.");
    }

    /// <summary>
    /// Returns true when nothing is pending or the restart is verified; false keeps the record.
    /// Other methods treat a true result as the pending pause being resolved.
    /// </summary>
    public static async Task<bool> RestoreIfNeededAsync(
        SessionState session,
        Action<string>? log,
        CancellationToken ct)
    {
        if (session is null || !session.HasPendingRdRestore)
            return true;

        // A record naming any other service is never acted on; Save persists the record unchanged.
        if (!string.Equals(session.RdClientPausedServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
        {
            log?.Invoke("The saved RD service identity is unknown. Automatic restart is blocked.");
            session.Save();
            return false;
        }

        // Starting while an earlier elevated stop or start is still alive could race it, so the
        // attempt is deferred.
        if (UsbipCli.IsProcessRunning(session.RdClientServiceCommandProcessId))
        {
            log?.Invoke("A previous elevated RD service command is still running. The pending restart record was preserved.");
            session.Save();
            return false;
        }

        // If the listener is already back, for example restarted by hand, the record is cleared
        // without running any command.
        if (RdPortScanner.IsVerifiedIdemiaL1Listener(RdPortScanner.FirstRdPort))
        {
            ClearRestartRecord(session);
            log?.Invoke("Local IDEMIA L1 RD service already running — restore verified.");
            return true;
        }

        if (!IsExpectedServiceRegistration())
        {
            log?.Invoke("The exact IDEMIA L1 RD service registration could not be verified. Automatic restart is blocked.");
            session.Save();
            return false;
        }

        log?.Invoke("Local IDEMIA L1 RD service restart…");
        var result = await RunServiceCommandAsync("start", ct);
        // The process id is saved just as for the stop, so an unfinished start blocks the next
        // restore attempt.
        session.RdClientServiceCommandProcessId = result.RunningProcessId;
        session.Save();
        if (!result.Ok && !result.CompletionUncertain && !UsbipCli.IsProcessRunning(result.RunningProcessId))
        {
            log?.Invoke("IDEMIA L1 RD service restart/UAC failed: " + result.Output);
            return false;
        }

        // Unlike the caller's path in PauseIfNeededAsync, cancellation of ct here throws out of
        // the wait.
        if (!await WaitForStateAsync(true, TimeSpan.FromSeconds(25), ct))
        {
            log?.Invoke("The IDEMIA L1 RD service restart could not be verified. The pending record was preserved.");
            session.Save();
            return false;
        }

        ClearRestartRecord(session);
        log?.Invoke("Local IDEMIA L1 RD service restored on 11100.");
        return true;
    }

    /// <summary>
    /// When sc.exe is absent, a failed result is returned without running anything. Otherwise it
    /// runs "sc &lt;command&gt; &lt;ServiceName&gt;" elevated, with a 35-second timeout.
    /// </summary>
    private static async Task<UsbipCli.CliRunResult> RunServiceCommandAsync(
        string command,
        CancellationToken ct)
    {
        var sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
        if (!File.Exists(sc))
            return new UsbipCli.CliRunResult(false, "Windows sc.exe missing.", false);

        return await UsbipCli.RunAsync(
            sc,
            new[] { command, ServiceName },
            elevated: true,
            ct,
            timeout: TimeSpan.FromSeconds(35));
    }

    /// <summary>
    /// Returns true as soon as the listener's presence equals expectedRunning. A final check after
    /// the deadline counts a state reached during the last delay. Cancellation throws.
    /// </summary>
    private static async Task<bool> WaitForStateAsync(
        bool expectedRunning,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (RdPortScanner.IsVerifiedIdemiaL1Listener(RdPortScanner.FirstRdPort) == expectedRunning)
                return true;
            await Task.Delay(250, ct);
        }

        return RdPortScanner.IsVerifiedIdemiaL1Listener(RdPortScanner.FirstRdPort) == expectedRunning;
    }

    /// <summary>
    /// Requires a matching DisplayName and an ImagePath containing both expected folder segments;
    /// any registry or expansion exception yields false.
    /// </summary>
    private static bool IsExpectedServiceRegistration()
    {
        try
        {
            var displayName = Registry.GetValue(ServiceRegistryPath, "DisplayName", null) as string;
            var imagePath = Registry.GetValue(ServiceRegistryPath, "ImagePath", null) as string;
            if (!string.Equals(displayName, ServiceDisplayName, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(imagePath))
            {
                return false;
            }

            // Environment variables such as %ProgramFiles% are expanded, and surrounding quotes
            // are stripped before the segment match.
            var executable = Environment.ExpandEnvironmentVariables(imagePath).Trim().Trim('"');
            return executable.Contains($"{Path.DirectorySeparatorChar}IdemiaL1RdService{Path.DirectorySeparatorChar}",
                       StringComparison.OrdinalIgnoreCase)
                && executable.Contains($"{Path.DirectorySeparatorChar}RDService{Path.DirectorySeparatorChar}IdemiaInteractiveL1RDService.exe",
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used once the service state is settled; the in-memory variant alone serves when saving
    /// itself failed.
    /// </summary>
    private static void ClearRestartRecord(SessionState session)
    {
        ClearRestartRecordInMemory(session);
        session.Save();
    }

    private static void ClearRestartRecordInMemory(SessionState session)
    {
        session.RdClientPausedServiceName     = null;
        session.RdClientServiceRestartPending = false;
        session.RdClientServiceCommandProcessId = null;
    }
}
