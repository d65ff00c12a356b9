/*
 * Turns the mode and role pickers into calls on one BridgeCoordinator. Start brings up the Host
 * side, Client discovery or both. Connect and Disconnect act on the RD or USB Client, and Cleanup
 * or closing the window shuts every side down. Each user action goes through RunAsync, so actions
 * run one after another and their errors reach the log instead of escaping. Discovery events
 * arrive off the UI thread and are marshalled back through the Dispatcher before FoundList is
 * rebuilt. AppConfig restores the last choices on load and drives the optional Full Trust
 * auto-connect to a remembered RD Host.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SelneVo.Models;
using SelneVo.Services;

namespace SelneVo;

/// <summary>
/// Main window: picks the share mode and role, starts the Host and Client sides through one
/// BridgeCoordinator and shows what the Client side found.
/// </summary>
public partial class MainWindow : Window
{
    private readonly BridgeCoordinator _coordinator = new();
    private readonly AppConfig _config = AppConfig.Load();
    private bool _autoConnectPending;
    private bool _closing;
    private bool _shutDown;

    public MainWindow()
    {
        InitializeComponent();
        // Coordinator, health and discovery events can fire on background threads, so they reach
        // the UI only through AppendLog or the Dispatcher.
        _coordinator.Log += AppendLog;
        _coordinator.UsbClient.AttachmentHealthChanged += (_, message) => AppendLog(message);
        _coordinator.RdClient.HostsChanged += () => Dispatcher.InvokeAsync(RefreshFound);
        _coordinator.UsbClient.HostsChanged += () => Dispatcher.InvokeAsync(RefreshFound);
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected, and Math.Max maps that to the first enum
    /// value.
    /// </summary>
    private ShareMode Mode => (ShareMode)Math.Max(ModeBox.SelectedIndex, 0);
    private AppMode Role => (AppMode)Math.Max(RoleBox.SelectedIndex, 0);

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A saved share mode past UsbAny falls back to index 0, so the combo index stays among the
        // modes this window lists.
        ModeBox.SelectedIndex = _config.LastShareMode <= ShareMode.UsbAny ? (int)_config.LastShareMode : 0;
        RoleBox.SelectedIndex = (int)_config.LastRole;
        RememberBox.IsChecked = _config.RememberPassword;
        if (_config.RememberPassword) PinBox.Password = _config.SavedPassword ?? "";
        AutoStartBox.IsChecked = _config.AutoStartHostOnLaunch;
        // The box shows checked only when both flags were saved, since Preferences_Click and
        // ConnectRdAsync set them together.
        FullTrustBox.IsChecked = _config.FullTrustEnabled && _config.AutoConnectOnLaunch;

        if (_coordinator.Session.HasPendingRecovery)
            AppendLog("The last session left USB ports, shared devices or a paused RD service to release. Select Cleanup & Restore.");
        if (_config.AutoStartHostOnLaunch && Role != AppMode.Client)
            await RunAsync(StartHostAsync);
        if (_config.FullTrustEnabled && _config.AutoConnectOnLaunch && !string.IsNullOrEmpty(_config.TrustedHostIp))
        {
            _autoConnectPending = true;
            // Switching the combo raises Mode_SelectionChanged, so FoundList already shows RD
            // Hosts when discovery starts, and the pending flag lets a later RefreshFound connect
            // once the trusted Host appears.
            ModeBox.SelectedIndex = (int)ShareMode.RdBridge;
            AppendLog($"Full Trust: waiting for {_config.TrustedHostMachineName} ({_config.TrustedHostIp}) to reconnect…");
            await RunAsync(_coordinator.RdClient.StartDiscoveryAsync);
        }
    }

    private void Preferences_Click(object sender, RoutedEventArgs e)
    {
        _config.RememberPassword = RememberBox.IsChecked == true;
        // Unchecking Remember clears the stored password; checking it keeps what was stored and
        // does not copy the current PIN, which Start_Click does.
        _config.SavedPassword = _config.RememberPassword ? _config.SavedPassword : null;
        _config.AutoStartHostOnLaunch = AutoStartBox.IsChecked == true;
        _config.FullTrustEnabled = _config.AutoConnectOnLaunch = FullTrustBox.IsChecked == true;
        _config.Save();
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        _config.LastShareMode = Mode;
        _config.LastRole = Role;
        _config.SavedPassword = RememberBox.IsChecked == true ? PinBox.Password : null;
        _config.Save();
        await RunAsync(async () =>
        {
            // Any role but Client starts the Host side first, then any role but Host starts
            // discovery for the mode's Client.
            if (Role != AppMode.Client) await StartHostAsync();
            if (Role == AppMode.Host) return;
            if (Mode == ShareMode.RdBridge) await _coordinator.RdClient.StartDiscoveryAsync();
            else await _coordinator.UsbClient.StartDiscoveryAsync();
        });
    }

    private Task StartHostAsync() => Mode == ShareMode.RdBridge
        ? _coordinator.RdHost.StartAsync(PinBox.Password)
        : _coordinator.UsbHost.StartAsync(Mode);

    private async void Connect_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (Mode != ShareMode.RdBridge)
        {
            // USB mode attaches every checked device in one call, while the RD path needs a single
            // highlighted Host.
            await _coordinator.UsbClient.AttachMultipleAsync(FoundList.Items.OfType<UsbHostInfo>().Where(d => d.IsSelected).ToList());
            return;
        }
        if (FoundList.SelectedItem is not HostInfo host)
            throw new InvalidOperationException("Select an RD Host in the list first.");
        await ConnectRdAsync(host, PinBox.Password);
    });

    private async Task ConnectRdAsync(HostInfo host, string pin)
    {
        // The trusted Host is recorded only after forwarding starts; an exception skips the save,
        // so a failed connect never becomes the auto-connect target.
        await _coordinator.RdClient.StartForwardingAsync(host, pin);
        if (FullTrustBox.IsChecked != true) return;
        _config.FullTrustEnabled = _config.AutoConnectOnLaunch = true;
        _config.TrustedHostMachineName = host.MachineName;
        _config.TrustedHostIp = host.IpAddress;
        _config.TrustedHostPort = host.BridgePort;
        _config.TrustedPassword = pin;
        _config.Save();
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (Mode == ShareMode.RdBridge) await _coordinator.RdClient.StopForwardingAsync();
        else await _coordinator.UsbClient.DetachOursAsync();
    });

    private async void Cleanup_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(() => _coordinator.ShutdownAllAsync());

    private void Setup_Click(object sender, RoutedEventArgs e) =>
        new SetupWizardWindow { Owner = this }.ShowDialog();

    private void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshFound();

    /// <summary>Lists what the Client side found for the current mode, keeping the user's choices.</summary>
    private void RefreshFound()
    {
        if (Mode == ShareMode.RdBridge)
        {
            // Selection is remembered by IP address, since the rebuilt list can hold different
            // HostInfo objects.
            string? selected = (FoundList.SelectedItem as HostInfo)?.IpAddress;
            IReadOnlyList<HostInfo> hosts = _coordinator.RdClient.GetDiscoveredHosts();
            FoundList.ItemsSource = hosts;
            FoundList.SelectedItem = hosts.FirstOrDefault(h => h.IpAddress == selected);
            // The trusted Host must match both IP and bridge port, and the flag is cleared before
            // connecting so later refreshes don't start a second connect.
            HostInfo? trusted = hosts.FirstOrDefault(h => h.IpAddress == _config.TrustedHostIp && h.BridgePort == _config.TrustedHostPort);
            if (_autoConnectPending && trusted is not null)
            {
                _autoConnectPending = false;
                // The task is discarded because RunAsync waits for its turn and logs any error
                // itself.
                _ = RunAsync(() => ConnectRdAsync(trusted, _config.TrustedPassword ?? ""));
            }
            return;
        }
        // Check marks are keyed by "ip|busid", for example "HOST|1-2", so a device keeps its mark
        // when the list is rebuilt.
        var checkedDevices = FoundList.Items.OfType<UsbHostInfo>().Where(d => d.IsSelected).Select(d => d.IpAddress + "|" + d.BusId).ToHashSet();
        IReadOnlyList<UsbHostInfo> devices = _coordinator.UsbClient.GetDiscoveredHosts();
        foreach (UsbHostInfo device in devices)
            device.IsSelected = checkedDevices.Contains(device.IpAddress + "|" + device.BusId);
        FoundList.ItemsSource = devices;
    }

    /// <summary>Runs one operation at a time; its error goes to the log.</summary>
    private async Task RunAsync(Func<Task> operation)
    {
        // The using scope keeps the busy handle until both the operation and its error logging
        // have finished.
        using (await _coordinator.EnterBusyAsync())
        {
            try { await operation(); }
            catch (Exception ex) { AppendLog("Error: " + ex.Message); }
        }
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The first close is cancelled so the async shutdown can run, and _closing ignores further
        // close requests meanwhile. After Dispose, _shutDown lets the repeated Close() through.
        if (_shutDown) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        await RunAsync(() => _coordinator.ShutdownAllAsync());
        _coordinator.Dispose();
        _shutDown = true;
        Close();
    }

    private void AppendLog(string message) => Dispatcher.InvokeAsync(() =>
    {
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    });
}
