/*
 * Wraps the two USB/IP command-line tools and the Setup wizard's tasks. Tools are found under
 * Program Files or on PATH and run through RunAsync. RunAsync reads their output directly, or for
 * elevated commands in an unprivileged process goes through the administrator prompt and gets no
 * output. Client helpers check bus ids and Host addresses, attach and detach ports, and parse
 * "usbip port". Host helpers read "usbipd state" as JSON and bind or unbind bus ids. Setup helpers
 * build a read-only readiness report, install usbipd-win through winget, and download, hash-check
 * and silently run the usbip-win2 installer.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SelneVo.Models;

namespace SelneVo.Services;

/// <summary>
/// The USB/IP command-line tools: usbipd-win on the Host, usbip-win2 (usbip.exe) on the Client,
/// and the Setup wizard's installs, checks and links.
/// </summary>
internal static class UsbipCli
{
    public const int UsbipPort = 3240;
    private const string UsbipWin2Url = "https://github.com/vadimgrn/usbip-win2/releases/download/v.0.9.8.0/USBip-0.9.8.0-x64.exe";
    private const string UsbipWin2Sha256 = "81f426741f7ee2ed991febe24a22daca8400b6ae2f171054e3fb404897e15d39";
    private const string UsbipWin2FileName = "USBip-0.9.8.0-x64.exe";

    public const string ClientInstallHint =
        "usbip-win2 (usbip.exe, the USB Client tool) is not installed. Open Setup… and install it, then retry.";
    public const string HostInstallHint =
        "usbipd-win (the USB Host tool) is not installed. Open Setup… and install it, then retry.";

    /// <summary>
    /// Ok follows the exit code; CompletionUncertain means the wait ended while the tool still ran,
    /// so its effect is unknown.
    /// </summary>
    public sealed record CliRunResult(bool Ok, string Output, bool CompletionUncertain)
    {
        /// <summary>Set when the process was still running as the wait ended.</summary>
        public int? RunningProcessId { get; init; }
    }

    public static string? FindUsbipd() => FindTool("usbipd-win", "usbipd.exe");
    public static string? FindUsbipClient() => FindTool("USBip", "usbip.exe");
    public static bool IsUsbipdInstalled() => FindUsbipd() is not null;
    public static bool IsUsbipClientInstalled() => FindUsbipClient() is not null;

    private static string? FindTool(string programFilesFolder, string exe)
    {
        // Program Files is checked first and PATH second; the result is null when neither holds
        // the exe.
        string? programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        if (!string.IsNullOrEmpty(programFiles))
        {
            string path = Path.Combine(programFiles, programFilesFolder, exe);
            if (File.Exists(path)) return path;
        }
        return FindOnPath(exe);
    }

    /// <summary>
    /// Each PATH entry is stripped of quotes before the exe name is joined, so a quoted entry still
    /// matches; the first existing file wins.
    /// </summary>
    private static string? FindOnPath(string exe) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir.Trim('"'), exe))
            .FirstOrDefault(File.Exists);

    public static string GetToolStatusSummary() =>
        $"usbipd-win (Host tool): {(IsUsbipdInstalled() ? "installed" : "not found")}; " +
        $"usbip-win2 (Client tool): {(IsUsbipClientInstalled() ? "installed" : "not found")}.";

    // ── Processes ───────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs a tool and collects its output. Elevated commands run directly when this process is
    /// already privileged, else through the Windows administrator prompt (output not readable).
    /// </summary>
    public static async Task<CliRunResult> RunAsync(
        string file, IEnumerable<string> args, bool elevated, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The administrator prompt needs shell execution, which can't redirect streams, so
        // prompted runs give empty output and only an exit code.
        bool prompt = elevated && !Environment.IsPrivilegedProcess;
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = prompt,
            Verb = prompt ? "runas" : "",
            CreateNoWindow = true,
            RedirectStandardOutput = !prompt,
            RedirectStandardError = !prompt,
        };
        foreach (string arg in args) psi.ArgumentList.Add(arg);

        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException("The process did not start.");
        }
        catch (Win32Exception ex)
        {
            // A refused administrator prompt or a missing file raises Win32Exception, which
            // becomes a failed result instead of an exception.
            return new CliRunResult(false, (prompt ? "The administrator prompt was refused: " : "Could not run " + file + ": ") + ex.Message, false);
        }

        using (process)
        {
            // Both streams are read before waiting, so a tool that fills its pipe can't block its
            // own exit; CancellationToken.None lets the reads end with the process.
            Task<string> stdout = prompt ? Task.FromResult("") : process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            Task<string> stderr = prompt ? Task.FromResult("") : process.StandardError.ReadToEndAsync(CancellationToken.None);
            // The default limit is 2 minutes, and the linked source ends the wait on either the
            // caller's token or the limit.
            TimeSpan limit = timeout ?? TimeSpan.FromMinutes(2);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(limit);
            try
            {
                await process.WaitForExitAsync(wait.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only the time limit lands here, because caller cancellation rethrows. The
                // process isn't killed; its id is returned so a caller can check it later with
                // IsProcessRunning.
                return new CliRunResult(false, $"{Path.GetFileName(file)} did not finish within {limit.TotalSeconds:0} s.", true)
                {
                    RunningProcessId = process.Id
                };
            }
            // Output is stdout followed by stderr, trimmed.
            string output = (await stdout + await stderr).Trim();
            return new CliRunResult(process.ExitCode == 0, output, false);
        }
    }

    public static bool IsProcessRunning(int? processId)
    {
        // A null id, an exited process or a pid no longer found all give false.
        if (processId is not int pid) return false;
        try
        {
            using Process process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing tool gives a failed result with the install hint and starts no process; a found
    /// tool gets a 30 s limit.
    /// </summary>
    private static Task<CliRunResult> RunToolAsync(string? tool, string missingHint, CancellationToken ct, bool elevated, params string[] args) =>
        tool is null
            ? Task.FromResult(new CliRunResult(false, missingHint, false))
            : RunAsync(tool, args, elevated, ct, TimeSpan.FromSeconds(30));

    // ── Client (usbip-win2) ─────────────────────────────────────────────────────────────────────

    public static bool IsValidBusId(string? busId) =>
        busId is { Length: <= 32 } && Regex.IsMatch(busId, @"^\d+-\d+(\.\d+)*$");

    /// <summary>
    /// Accepts only private LAN IPv4 addresses, as LanDiscovery judges them.
    /// </summary>
    public static bool IsValidHostIp(string? ip) => ip is not null && LanDiscovery.IsPrivateLanIpv4(ip);

    public static async Task<(bool Ok, string Message)> TestUsbipHostAsync(string hostIp, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Only a TCP connect to 3240 is tried, with a 3 s limit; the catch filter lets the
        // caller's own cancellation propagate.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await client.ConnectAsync(hostIp, UsbipPort, timeout.Token);
            return (true, $"TCP {UsbipPort} is reachable.");
        }
        catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return (false, $"TCP {UsbipPort} is not reachable (is usbipd-win running and the firewall open?): {ex.Message}");
        }
    }

    /// <summary>
    /// Callers can pass this output to RemoteListContainsBus, where a line starting "1-2:" counts
    /// for bus id 1-2 and the colon keeps "1-21:" from matching.
    /// </summary>
    public static Task<CliRunResult> ListRemoteAsync(string hostIp, CancellationToken ct) =>
        RunToolAsync(FindUsbipClient(), ClientInstallHint, ct, false, "list", "-r", hostIp);

    /// <summary>True when a "usbip list -r" output exports the bus id.</summary>
    public static bool RemoteListContainsBus(string output, string busId) =>
        output.Split('\n').Any(line => line.TrimStart().StartsWith(busId + ":", StringComparison.OrdinalIgnoreCase));

    public static async Task<(bool Ok, int? Port, string Message)> AttachAsync(string hostIp, string busId, CancellationToken ct)
    {
        var r = await RunToolAsync(FindUsbipClient(), ClientInstallHint, ct, false, "attach", "-r", hostIp, "-b", busId);
        // Success needs exit code 0 and a "port N" phrase; output containing "port 3" gives (true,
        // 3, output), while exit 0 without that phrase still reports failure.
        Match m = Regex.Match(r.Output, @"\bport (\d+)", RegexOptions.IgnoreCase);
        int? port = r.Ok && m.Success ? int.Parse(m.Groups[1].Value) : null;
        return (port is not null, port, r.Output);
    }

    public static Task<CliRunResult> DetachPortAsync(int port, CancellationToken ct) =>
        RunToolAsync(FindUsbipClient(), ClientInstallHint, ct, false, "detach", "-p", port.ToString());

    /// <summary>
    /// The ports "usbip port" lists. A port whose remote address can't be read is active but has
    /// no record.
    /// </summary>
    public static async Task<(bool Ok, IReadOnlyList<AttachedDeviceRecord> Records, IReadOnlySet<int> ActivePorts)> GetAttachedDevicesAsync(CancellationToken ct)
    {
        var r = await RunToolAsync(FindUsbipClient(), ClientInstallHint, ct, false, "port");
        // A failed run gives Ok false, so callers can tell an unknown state from an empty one.
        if (!r.Ok) return (false, Array.Empty<AttachedDeviceRecord>(), new HashSet<int>());
        var (records, ports) = ParsePortOutput(r.Output);
        return (true, records, ports);
    }

    internal static (List<AttachedDeviceRecord> Records, HashSet<int> ActivePorts) ParsePortOutput(string output)
    {
        var records = new List<AttachedDeviceRecord>();
        var ports = new HashSet<int>();
        int? port = null;
        string name = "";
        foreach (string raw in output.Split('\n'))
        {
            string line = raw.Trim();
            Match head = Regex.Match(line, @"^Port (\d+):");
            if (head.Success)
            {
                port = int.Parse(head.Groups[1].Value);
                ports.Add(port.Value);
                name = "";
                continue;
            }
            // Lines before any header or after a completed record are skipped until the next
            // header.
            if (port is null || line.Length == 0) continue;
            Match url = Regex.Match(line, @"usbip://([^:/\s]+):\d+/(\S+)");
            // A URL with an invalid bus id produces no record, so that port appears only in
            // ActivePorts.
            if (url.Success && IsValidBusId(url.Groups[2].Value))
            {
                records.Add(new AttachedDeviceRecord { Port = port.Value, HostIp = url.Groups[1].Value, BusId = url.Groups[2].Value, DeviceName = name });
                port = null;
            }
            else if (name.Length == 0)
            {
                name = line;
            }
        }
        return (records, ports);
    }

    public static bool SameEndpoint(AttachedDeviceRecord record, string hostIp, string busId) =>
        string.Equals(record.HostIp, hostIp, StringComparison.OrdinalIgnoreCase)
        && string.Equals(record.BusId, busId, StringComparison.OrdinalIgnoreCase);

    // ── Host (usbipd-win) ───────────────────────────────────────────────────────────────────────

    /// <summary>The local devices from "usbipd state", with their sharing state and client.</summary>
    public static async Task<IReadOnlyList<UsbDeviceItem>> GetLocalDevicesAsync(CancellationToken ct)
    {
        var r = await RunToolAsync(FindUsbipd(), HostInstallHint, ct, false, "state");
        // A failed run throws, and malformed JSON throws from the parser.
        if (!r.Ok) throw new InvalidOperationException("usbipd state failed: " + r.Output);
        var devices = new List<UsbDeviceItem>();
        foreach (JsonElement d in JsonDocument.Parse(r.Output).RootElement.GetProperty("Devices").EnumerateArray())
        {
            string? busId = d.TryGetProperty("BusId", out var b) ? b.GetString() : null;
            if (!IsValidBusId(busId)) continue; // not connected now
            string? client = d.TryGetProperty("ClientIPAddress", out var c) ? c.GetString() : null;
            // State is decided in this order: a client IP means Attached, else a string
            // PersistedGuid means Shared, else Not shared.
            bool shared = d.TryGetProperty("PersistedGuid", out var g) && g.ValueKind == JsonValueKind.String;
            // An InstanceId containing VID_1A2B&PID_00FF gives VidPid "1a2b:00ff", and no match
            // gives an empty VidPid.
            Match id = Regex.Match(d.TryGetProperty("InstanceId", out var i) ? i.GetString() ?? "" : "", @"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            devices.Add(new UsbDeviceItem
            {
                BusId = busId!,
                VidPid = id.Success ? $"{id.Groups[1].Value}:{id.Groups[2].Value}".ToLowerInvariant() : "",
                Name = d.TryGetProperty("Description", out var n) ? n.GetString() ?? "" : "",
                State = client is not null ? "Attached" : shared ? "Shared" : "Not shared",
                ClientIpAddress = client,
            });
        }
        return devices;
    }

    /// <summary>
    /// Bind and unbind run elevated, so each call may raise its own administrator prompt.
    /// </summary>
    public static Task<CliRunResult> BindAsync(string busId, CancellationToken ct) =>
        RunToolAsync(FindUsbipd(), HostInstallHint, ct, true, "bind", "--busid", busId);

    public static Task<CliRunResult> UnbindAsync(string busId, CancellationToken ct) =>
        RunToolAsync(FindUsbipd(), HostInstallHint, ct, true, "unbind", "--busid", busId);

    // ── Setup wizard ────────────────────────────────────────────────────────────────────────────

    /// <summary>Read-only report of both tools, the devices, the attached ports and the network.</summary>
    public static async Task<string> GetReadinessReportAsync(CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"USB readiness report — {Environment.MachineName}, {DateTime.Now:yyyy-MM-dd HH:mm}");
        string? usbipd = FindUsbipd();
        string? usbip = FindUsbipClient();
        sb.AppendLine("usbipd-win (Host tool): " + await DescribeToolAsync(usbipd, ct));
        sb.AppendLine("usbip-win2 (Client tool): " + await DescribeToolAsync(usbip, ct));
        // Each section runs only when its tool was found, and every command used here only reads
        // state.
        if (usbipd is not null)
            sb.AppendLine("Host devices (usbipd list):").AppendLine((await RunToolAsync(usbipd, HostInstallHint, ct, false, "list")).Output);
        if (usbip is not null)
            sb.AppendLine("Client attached ports (usbip port):").AppendLine((await RunToolAsync(usbip, ClientInstallHint, ct, false, "port")).Output);
        bool listening = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == UsbipPort);
        sb.AppendLine($"TCP {UsbipPort} listening on this PC: {(listening ? "yes" : "no")}");
        sb.AppendLine("LAN address: " + (LanDiscovery.GetLocalIpv4() ?? "none found"));
        return sb.ToString().TrimEnd();
    }

    private static async Task<string> DescribeToolAsync(string? tool, CancellationToken ct)
    {
        if (tool is null) return "NOT FOUND";
        // A failed version run still reports the tool's path, with the version marked unknown.
        var version = await RunAsync(tool, new[] { "--version" }, false, ct, TimeSpan.FromSeconds(15));
        return $"{tool} — version {(version.Ok ? version.Output : "unknown")}";
    }

    public static async Task<(bool Ok, string Result)> InstallUsbipdViaWingetAsync(CancellationToken ct)
    {
        string? winget = FindOnPath("winget.exe");
        if (winget is null)
            return (false, "winget was not found. Install usbipd-win from its releases page instead.");
        var r = await RunAsync(winget,
            new[] { "install", "--id", "dorssel.usbipd-win", "--exact", "--accept-package-agreements", "--accept-source-agreements" },
            elevated: true, ct, TimeSpan.FromMinutes(10));
        // Exit code 0 alone isn't enough; usbipd.exe must also be found afterwards.
        return (r.Ok && IsUsbipdInstalled(), r.Output);
    }

    /// <summary>Downloads the pinned usbip-win2 installer, checks its SHA-256 and runs it silently.</summary>
    public static async Task<(bool Ok, string Result)> InstallUsbipWin2Async(Action<string> progress, CancellationToken ct)
    {
        // A non-empty environment variable replaces the download address, and the SHA-256 check
        // below still applies to whatever arrives.
        string url = Environment.GetEnvironmentVariable("SELNEVO_USBIP_WIN2_URL") is { Length: > 0 } setting ? setting : UsbipWin2Url;
        string file = Path.Combine(Path.GetTempPath(), UsbipWin2FileName);
        try
        {
            progress("Downloading " + url);
            using (var http = new HttpClient())
            using (HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                await using Stream source = await response.Content.ReadAsStreamAsync(ct);
                // File.Create overwrites any leftover file of the same name.
                await using FileStream target = File.Create(file);
                byte[] buffer = new byte[81920];
                long done = 0;
                int n, lastTenth = 0;
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    done += n;
                    // Progress is reported in whole tenths. With a total of 1000 bytes, reaching
                    // 350 gives 3 > 0, logs "Downloaded 30%" and sets lastTenth to 3; without a
                    // Content-Length no percentages appear.
                    if (total > 0 && done * 10 / total.Value > lastTenth)
                        progress($"Downloaded {(lastTenth = (int)(done * 10 / total.Value)) * 10}%");
                }
            }

            string hash;
            await using (FileStream read = File.OpenRead(file))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(read, ct)).ToLowerInvariant();
            if (hash != UsbipWin2Sha256)
                return (false, $"SHA-256 check failed: the download is {hash}, expected {UsbipWin2Sha256}. The file was deleted and not run.");

            progress("SHA-256 verified. Installing (approve the Windows administrator prompt)…");
            // Silent flags skip the installer's dialogs and reboot, elevation may prompt, and the
            // limit is 10 minutes.
            var r = await RunAsync(file, new[] { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART" }, elevated: true, ct, TimeSpan.FromMinutes(10));
            if (!r.Ok) return (false, "The installer did not complete: " + r.Output);
            // Exit code 0 isn't trusted alone; usbip.exe must also be findable.
            return IsUsbipClientInstalled()
                ? (true, "usbip-win2 0.9.8.0 is installed: " + FindUsbipClient())
                : (false, "The installer finished, but usbip.exe was not found. Restart Windows, then select Recheck Status.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Only HTTP and I/O failures become a result; cancellation and other exceptions
            // propagate after the finally block.
            return (false, "Download failed: " + ex.Message);
        }
        finally
        {
            // Runs on every path, so neither a rejected nor an installed download stays in the
            // temp folder.
            try { File.Delete(file); } catch { }
        }
    }

    public static void OpenUsbipdDownloadPage() => Open("https://github.com/dorssel/usbipd-win/releases");
    public static void OpenUsbipdDocs() => Open("https://github.com/dorssel/usbipd-win/wiki");
    public static void OpenUsbipWin2DownloadPage() => Open("https://github.com/vadimgrn/usbip-win2/releases");
    public static void OpenFirewallSettings() => Open("wf.msc");

    private static void Open(string target)
    {
        // Shell execution lets a page address or "wf.msc" open with its registered handler, and
        // the process handle is released at once.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
        catch { /* no shell handler: nothing to open */ }
    }
}
