/*
 * First-run wizard that shows whether the Host and Client USB tools are detected. From it the user
 * can install either tool, run and copy a readiness report, and open download, documentation and
 * firewall pages. One _busy flag coordinates everything: the three async handlers set it,
 * RefreshStatus disables buttons while it is set, every click handler returns early, and
 * Window_Closing cancels closing. All progress and errors go through Append into a timestamped log
 * box.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using SelneVo.Services;

namespace SelneVo;

/// <summary>
/// First-run wizard for the Host and Client USB tools. Reports only what is actually installed.
/// </summary>
public partial class SetupWizardWindow : Window
{
    /// <summary>
    /// Set only by the diagnostics and install handlers and cleared in their finally blocks.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the last successful report and is reset to null on failure; Copy is enabled only while
    /// it has text.
    /// </summary>
    private string? _lastDiagnosticReport;

    public SetupWizardWindow()
    {
        InitializeComponent();
        RefreshStatus();
        Append("Setup is ready. Install only the tool required for this PC's role.");
    }

    private void RefreshStatus()
    {
        // Detection runs on every refresh, so Recheck also picks up tools installed outside the
        // app.
        bool hostUsbip = UsbipCli.IsUsbipdInstalled();
        bool win2Client = UsbipCli.IsUsbipClientInstalled();

        StatusBlock.Text =
            $"usbipd-win (Host tool): {(hostUsbip ? "INSTALLED ✓" : "NOT FOUND ✗")}\n" +
            $"usbip-win2 / usbip.exe (Client tool): {(win2Client ? "INSTALLED ✓" : "NOT FOUND ✗")}\n\n" +
            (hostUsbip && win2Client
                ? "Both tools are installed. This PC can act as Host (Sender), Client (Receiver), or Two-Way USB Hub (Send & Receive at the same time)."
                : "Install the tool for this PC's role (or install both tools for Two-Way USB Hub), then select Recheck Status.");
        // An install button is enabled only when idle and the tool is missing; once the tool is
        // found, the button stays disabled and shows the installed text.
        InstallUsbipdButton.IsEnabled = !_busy && !hostUsbip;
        InstallUsbipdButton.Content = hostUsbip ? "usbipd-win is installed ✓" : "Install usbipd-win (Host Tool)";
        InstallUsbipWin2Button.IsEnabled = !_busy && !win2Client;
        InstallUsbipWin2Button.Content = win2Client ? "usbip-win2 is installed ✓" : "Install usbip-win2 (Client Tool)";
        RunDiagnosticsButton.IsEnabled = !_busy;
        CopyDiagnosticsButton.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(_lastDiagnosticReport);
    }

    private async void RunDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        // Called after setting _busy so every button is disabled; StatusBlock is then overwritten
        // with progress text.
        RefreshStatus();
        StatusBlock.Text = "Checking Host and Client tools…";
        Append("Running the read-only USB readiness check…");

        try
        {
            // Not cancellable; closing is blocked until the check finishes.
            _lastDiagnosticReport = await UsbipCli.GetReadinessReportAsync(CancellationToken.None);
            StatusBlock.Text = _lastDiagnosticReport;
            Append("USB readiness check complete. Copy the report when another PC needs troubleshooting.");
        }
        catch (Exception ex)
        {
            _lastDiagnosticReport = null;
            StatusBlock.Text = "USB readiness check failed: " + ex.Message;
            Append("Readiness check error: " + ex.Message);
        }
        finally
        {
            // Buttons are restored directly rather than through RefreshStatus, which would replace
            // the report in StatusBlock with the tool summary.
            _busy = false;
            RunDiagnosticsButton.IsEnabled = true;
            CopyDiagnosticsButton.IsEnabled = !string.IsNullOrWhiteSpace(_lastDiagnosticReport);
            InstallUsbipdButton.IsEnabled = !UsbipCli.IsUsbipdInstalled();
            InstallUsbipWin2Button.IsEnabled = !UsbipCli.IsUsbipClientInstalled();
        }
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while busy or when no report exists.
        if (_busy || string.IsNullOrWhiteSpace(_lastDiagnosticReport)) return;
        try
        {
            // Clipboard errors are only logged, so a failed copy never leaves the wizard.
            Clipboard.SetText(_lastDiagnosticReport);
            Append("USB readiness report copied.");
        }
        catch (Exception ex)
        {
            Append("Could not copy the report: " + ex.Message);
        }
    }

    private async void InstallUsbipd_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            InstallUsbipdButton.IsEnabled = false;
            Append("Starting usbipd-win installation with winget. Approve the Windows administrator prompt.");
            var (ok, result) = await UsbipCli.InstallUsbipdViaWingetAsync(CancellationToken.None);
            // Command output is logged separately and cut to 400 characters plus an ellipsis; for
            // example, 1000 characters of output shows only the first 400.
            Append(ok ? "The install command completed. Recheck the status; restart the app if needed." : "Issue: " + result);
            if (!string.IsNullOrWhiteSpace(result))
                Append(result.Length > 400 ? result[..400] + "…" : result);
            RefreshStatus();
            // Checked again after the install; if the tool is still not detected, the user is told
            // to restart the app or run winget manually.
            if (!UsbipCli.IsUsbipdInstalled())
            {
                MessageBox.Show(
                    "If installation completed, restart this app so it can refresh the tool path. Otherwise run this in an Administrator terminal: winget install dorssel.usbipd-win",
                    "Setup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            Append("Error: " + ex.Message);
        }
        finally
        {
            _busy = false;
            RefreshStatus();
        }
    }

    private async void InstallUsbipWin2_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // Asked before _busy is set, so answering No leaves every state unchanged.
        var confirm = MessageBox.Show(
            "Official usbip-win2 0.9.8.0 will be downloaded, verified and installed.\n\n" +
            "USB hubs may restart briefly during installation. Finish USB file copies and webcam or " +
            "headset calls first. Creating a Windows restore point is recommended. Continue?",
            "USB Client Setup", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        _busy = true;
        try
        {
            RefreshStatus();
            Append("Downloading and verifying the reviewed official usbip-win2 installer…");
            // Progress created on the UI thread posts each report back to it, so Append can safely
            // touch WizardLog while the install works elsewhere.
            IProgress<string> progress = new Progress<string>(Append);
            var (ok, result) = await UsbipCli.InstallUsbipWin2Async(progress.Report, CancellationToken.None);
            Append(ok ? "Desktop Client tool install complete." : "Issue: " + result);
            if (!string.IsNullOrWhiteSpace(result))
                Append(result);
            RefreshStatus();
            // Unlike the usbipd path, the full result is shown, in a dialog whose icon follows ok.
            MessageBox.Show(result, "USB Client Setup", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Append("Error: " + ex.Message);
        }
        finally
        {
            _busy = false;
            RefreshStatus();
        }
    }

    private void OpenUsbipdDownload_Click(object sender, RoutedEventArgs e)
    {
        // The link handlers only open pages and log, and are ignored while busy.
        if (_busy) return;
        UsbipCli.OpenUsbipdDownloadPage();
        Append("Opened the official usbipd-win releases page. Download the installer, run it, then select Recheck Status.");
    }

    private void OpenClientDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        UsbipCli.OpenUsbipWin2DownloadPage();
        Append("Opened the official usbip-win2 releases page. Download the installer, run it, then select Recheck Status.");
    }

    private void OpenUsbipdDocs_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        UsbipCli.OpenUsbipdDocs();
        Append("Opened the usbipd-win documentation.");
    }

    private void OpenFirewall_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        UsbipCli.OpenFirewallSettings();
        Append("Opened Firewall settings. Allow inbound TCP port 3240 on the Host PC's Private profile.");
    }

    private void Recheck_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        RefreshStatus();
        Append("Status rechecked: " + UsbipCli.GetToolStatusSummary());
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while busy; Window_Closing also blocks closes from the title bar or system menu.
        if (!_busy) Close();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_busy)
        {
            // Cancelling keeps the window open, so the running install can still write to the log
            // and clear _busy.
            e.Cancel = true;
            Append("Installation is in progress. Wait for it to finish before closing this window.");
        }
    }

    private void Append(string msg)
    {
        // Local time as HH:mm:ss; ScrollToEnd keeps the newest line visible.
        WizardLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        WizardLog.ScrollToEnd();
    }
}
