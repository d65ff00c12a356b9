/*
 * Creates one Host and one Client service for each sharing mode, so both roles can run side by
 * side. It forwards every service's Log through its own Log event and hands one shared
 * SessionState recovery record to the USB services and the RD client. Callers serialize critical
 * work by awaiting EnterBusyAsync and disposing what it returns. ShutdownAllAsync stops each
 * service in its own try block, so one failure never skips the rest, then deletes or keeps the
 * session record based on the USB results. Dispose runs the synchronous stop path before disposing
 * each service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// Owns the Host and Client services of every sharing mode. Each role has its own service, so a PC
/// may run Host and Client at the same time.
/// </summary>
internal sealed class BridgeCoordinator : IDisposable
{
    /// <summary>
    /// One-slot gate: at most one caller holds the busy section at a time, and later callers wait
    /// in EnterBusyAsync.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(1, 1);
    /// <summary>
    /// Loaded once per coordinator; the same instance goes to UsbHost, UsbClient and RdClient, so
    /// their recovery updates land in the single record that shutdown saves or deletes.
    /// </summary>
    private readonly SessionState _session = SessionState.Load();

    public HostBridgeService RdHost { get; } = new();
    public ClientBridgeService RdClient { get; } = new();
    public UsbShareHostService UsbHost { get; } = new();
    public UsbShareClientService UsbClient { get; } = new();
    /// <summary>Host-side SmartQueue manager.</summary>
    public SmartQueueManager QueueHost { get; } = new();
    /// <summary>Client-side SmartQueue service.</summary>
    public SmartQueueClientService QueueClient { get; } = new();
    /// <summary>Network Queue server built on the Host-side queue manager.</summary>
    public NetworkSpoolServer SpoolServer { get; }
    /// <summary>Host-side PenDrive service.</summary>
    public PenDriveServerService PenDriveHost { get; } = new();
    /// <summary>Client-side PenDrive service.</summary>
    public PenDriveClientService PenDriveClient { get; } = new();

    public event Action<string>? Log;

    public BridgeCoordinator()
    {
        // Built here rather than in an initializer because it needs the QueueHost instance.
        SpoolServer = new NetworkSpoolServer(QueueHost);
        // Each lambda reads Log when the message is raised, so subscribers added after
        // construction still get service messages; with no subscriber the message is dropped.
        RdHost.Log += m => Log?.Invoke(m);
        RdClient.Log += m => Log?.Invoke(m);
        UsbHost.Log += m => Log?.Invoke(m);
        UsbClient.Log += m => Log?.Invoke(m);
        QueueHost.Log += m => Log?.Invoke(m);
        SpoolServer.Log += m => Log?.Invoke(m);
        QueueClient.Log += m => Log?.Invoke(m);
        PenDriveHost.Log += m => Log?.Invoke(m);
        PenDriveClient.Log += m => Log?.Invoke(m);
        UsbHost.Session = _session;
        UsbClient.Session = _session;
        RdClient.Session = _session;
    }

    public SessionState Session => _session;

    /// <summary>Serializes critical-section operations; dispose the result to release.</summary>
    public async Task<IDisposable> EnterBusyAsync(CancellationToken ct = default)
    {
        // If ct cancels while waiting, this throws before a releaser exists, so there is nothing
        // to release.
        await _busy.WaitAsync(ct);
        return new BusyReleaser(_busy);
    }

    /// <summary>
    /// Passing false leaves RD and USB discovery running.
    /// </summary>
    public async Task<bool> ShutdownAllAsync(bool stopDiscovery = true)
    {
        Log?.Invoke("Safe shutdown: releasing only what this app opened…");
        // These start true and turn false only when the USB step returns false or throws; RD and
        // queue failures are logged but never affect the result.
        bool usbHostClean = true;
        bool usbClientClean = true;

        try { SpoolServer.Stop(); } catch (Exception ex) { Log?.Invoke("Queue Server stop: " + ex.Message); }
        try { QueueClient.Stop(); } catch (Exception ex) { Log?.Invoke("Queue Client stop: " + ex.Message); }
        try { PenDriveHost.Stop(); } catch (Exception ex) { Log?.Invoke("PenDrive Host stop: " + ex.Message); }
        try { PenDriveClient.Disconnect(); } catch (Exception ex) { Log?.Invoke("PenDrive Client stop: " + ex.Message); }

        try { await RdHost.StopAsync(); } catch (Exception ex) { Log?.Invoke("RD Host stop: " + ex.Message); }
        try { await RdClient.StopForwardingAsync(); } catch (Exception ex) { Log?.Invoke("RD Client stop: " + ex.Message); }
        try { usbClientClean = await UsbClient.DetachOursAsync(); }
        catch (Exception ex) { usbClientClean = false; Log?.Invoke("USB Client detach: " + ex.Message); }
        try { usbHostClean = await UsbHost.StopAsync(); }
        catch (Exception ex) { usbHostClean = false; Log?.Invoke("USB Host stop: " + ex.Message); }
        if (stopDiscovery)
        {
            // Discovery stop errors are swallowed without logging and do not change the result.
            try { await RdClient.StopDiscoveryAsync(); } catch { }
            try { await UsbClient.StopDiscoveryAsync(); } catch { }
        }
        // Example: both USB steps return true but the session still has pending recovery, so clean
        // is false and the record is saved instead of deleted.
        bool clean = usbHostClean && usbClientClean && !_session.HasPendingRecovery;
        if (clean)
        {
            _session.DeleteIfClean();
            Log?.Invoke("Shutdown complete — localhost RD ports free; owned USB released; queue stopped; pendrive stopped.");
        }
        else
        {
            // Keep the recovery record for the next start.
            _session.Save();
            Log?.Invoke("Shutdown incomplete — TCP/UDP stopped, but USB cleanup/RD restore pending is preserved.");
        }
        return clean;
    }

    public void Dispose()
    {
        // Services are halted before any of them is disposed; the busy gate is disposed last.
        StopInProcessImmediately();
        SpoolServer.Dispose();
        QueueHost.Dispose();
        QueueClient.Dispose();
        PenDriveHost.Dispose();
        PenDriveClient.Dispose();
        RdHost.Dispose();
        RdClient.Dispose();
        UsbHost.Dispose();
        UsbClient.Dispose();
        _busy.Dispose();
    }

    /// <summary>Synchronous last-resort process-exit cleanup.</summary>
    public void StopInProcessImmediately()
    {
        // Synchronous counterpart of ShutdownAllAsync with no per-step result; whether the record
        // is kept depends only on _session.IsClean.
        SpoolServer.Stop();
        QueueClient.Stop();
        try { PenDriveHost.Stop(); } catch { }
        try { PenDriveClient.Disconnect(); } catch { }
        RdHost.StopInProcess();
        RdClient.StopInProcess();
        UsbHost.StopInProcess();
        UsbClient.StopInProcess();
        if (_session.IsClean) _session.DeleteIfClean(); else _session.Save();
    }

    /// <summary>
    /// _done makes Dispose idempotent, so disposing twice cannot release the one-slot semaphore a
    /// second time, which would throw SemaphoreFullException.
    /// </summary>
    private sealed class BusyReleaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private bool _done;
        public BusyReleaser(SemaphoreSlim semaphore) => _semaphore = semaphore;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _semaphore.Release();
        }
    }
}
