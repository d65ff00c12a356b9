using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using SelneVo.Models;
using SelneVo.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelneVo.Tests;

/// <summary>
/// Every test file lives under one temporary folder, never the user's own; the tool stand-ins
/// come from stubs/. The Hosts run only inside the namespace that tests/run.sh makes.
/// </summary>
internal static class TestEnv
{
    public const string Namespace = "selnevo-test";
    public const string PeerIp = "10.213.0.2";

    public static string Root = "";
    public static string Stubs = "";
    public static string ProgramFiles => Path.Combine(Root, "pf");
    public static string DevicesFile => Path.Combine(Root, "usbipd", "devices.json");

    [ModuleInitializer]
    internal static void Init()
    {
        string? inherited = Environment.GetEnvironmentVariable("SELNEVO_TEST_ROOT");
        Root = inherited ?? Directory.CreateTempSubdirectory("selnevo-tests-").FullName;
        Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        string bin = Path.Combine(Root, "bin");
        if (!Directory.Exists(bin))
        {
            Directory.CreateDirectory(bin);
            File.CreateSymbolicLink(Path.Combine(bin, "usbip.exe"), Path.Combine(Stubs, "usbip.exe"));
            File.CreateSymbolicLink(Path.Combine(bin, "winget.exe"), Path.Combine(Stubs, "winget.exe"));
            Directory.CreateDirectory(Path.Combine(ProgramFiles, "usbipd-win"));
            File.Copy(Path.Combine(Stubs, "usbipd.exe"), Path.Combine(ProgramFiles, "usbipd-win", "usbipd.exe"));
            Directory.CreateDirectory(Path.GetDirectoryName(DevicesFile)!);
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }
        Environment.SetEnvironmentVariable("SELNEVO_TEST_ROOT", Root);
        Environment.SetEnvironmentVariable("ProgramFiles", ProgramFiles);
        // GetFolderPath answers only for a folder that exists.
        string appData = Directory.CreateDirectory(Path.Combine(Root, inherited is null ? "appdata" : "peer-appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("USBIPD_STATE_DIR", Path.GetDirectoryName(DevicesFile));
        Environment.SetEnvironmentVariable("USBIP_STATE_DIR", Path.Combine(Root, "usbip"));
    }

    /// <summary>Writes the usbipd stand-in's device list: (bus id, name, already shared).</summary>
    public static void WriteDevices(params (string BusId, string Name, bool Shared)[] devices)
    {
        var list = devices.Select((d, i) => new Dictionary<string, object?>
        {
            ["BusId"] = d.BusId,
            ["Description"] = d.Name,
            ["InstanceId"] = $@"USB\VID_225D&PID_000{i + 1}\S{i}",
            ["PersistedGuid"] = d.Shared ? Guid.NewGuid().ToString() : null,
        });
        File.WriteAllText(DevicesFile, System.Text.Json.JsonSerializer.Serialize(new { Devices = list }));
    }

    public static async Task<T> WaitForAsync<T>(Func<T?> probe, string what, int seconds = 20) where T : class
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
            if (probe() is T found) return found;
        throw new TimeoutException("Timed out waiting for " + what);
    }

    public static void ResetSession() { if (File.Exists(SessionState.SessionPath)) File.Delete(SessionState.SessionPath); }
}

/// <summary>A process inside the test namespace; closing its input asks it to stop.</summary>
internal sealed class NamespaceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private int _stopWaitMs;

    public NamespaceProcess(string file, params string[] args)
    {
        var psi = new ProcessStartInfo("ip") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "netns", "exec", TestEnv.Namespace, file }.Concat(args)) psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Starts the test assembly's peer program (see Peer) in the namespace.</summary>
    public static NamespaceProcess Peer(params string[] args) =>
        new(Environment.ProcessPath!, new[] { typeof(Peer).Assembly.Location }.Concat(args).ToArray()) { _stopWaitMs = 15000 };

    public string Output { get { lock (_output) return _output.ToString(); } }

    public Task WaitForOutputAsync(string text) =>
        TestEnv.WaitForAsync(() => Output.Contains(text) ? Output : null, $"'{text}' in: {Output}");

    /// <summary>Asks a peer to stop and waits for it; kills what doesn't end.</summary>
    public void Dispose()
    {
        try { _process.StandardInput.Close(); } catch { }
        if (!_process.WaitForExit(_stopWaitMs)) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// The peer program of the tests, run only inside the test namespace: the RD Host with an echoing
/// RD service on 127.0.0.1:11100 ("rd PIN"), or the USB Host ("usb MODE"). It stops at the end of
/// its input.
/// </summary>
public static class Peer
{
    public static async Task Main(string[] args)
    {
        if (args[0] == "rd")
        {
            var echo = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 11100);
            echo.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await echo.AcceptTcpClientAsync();
                    _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
                }
            });
            using var host = new HostBridgeService();
            host.Log += Console.WriteLine;
            await host.StartAsync(args[1]);
            await Console.In.ReadToEndAsync();
            await host.StopAsync();
        }
        else
        {
            using var host = new UsbShareHostService { Session = SessionState.Load() };
            host.Log += Console.WriteLine;
            await host.StartAsync(Enum.Parse<ShareMode>(args[1]));
            await Console.In.ReadToEndAsync();
            Console.WriteLine("Stopped clean: " + await host.StopAsync());
        }
    }
}
