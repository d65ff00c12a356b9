/*
 * These tests cover UsbipCli's tool detection and install, the readiness report, parsing of port
 * and remote-list output, timed-out process runs and the local port lease. Some tests change
 * process-wide environment variables (ProgramFiles, the installer URL override) and put them back
 * in finally blocks, so later tests read the expected values. One test plays an HTTP server from a
 * loopback listener on an OS-chosen port. Another binds loopback port 11100 itself. xUnit runs the
 * tests of one class one after another, so these shared settings do not overlap within this class.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using SelneVo.Models;
using SelneVo.Services;
using Xunit;

namespace SelneVo.Tests;

public class UsbipCliTests
{
    [Fact]
    public async Task WingetInstallTurnsTheHostToolFromNotFoundToInstalled()
    {
        // Pointing ProgramFiles at a new empty directory makes the host-tool lookup start from
        // "not found". The test then expects the install to put usbipd.exe under that same
        // directory.
        string emptyProgramFiles = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("ProgramFiles", emptyProgramFiles);
        try
        {
            Assert.False(UsbipCli.IsUsbipdInstalled());
            Assert.Contains("usbipd-win (Host tool): not found", UsbipCli.GetToolStatusSummary());

            var (ok, result) = await UsbipCli.InstallUsbipdViaWingetAsync(CancellationToken.None);

            Assert.True(ok, result);
            Assert.Equal(Path.Combine(emptyProgramFiles, "usbipd-win", "usbipd.exe"), UsbipCli.FindUsbipd());
            Assert.Contains("usbipd-win (Host tool): installed", UsbipCli.GetToolStatusSummary());
        }
        finally
        {
            // ProgramFiles is process-wide, so it is put back even when an assertion fails.
            Environment.SetEnvironmentVariable("ProgramFiles", TestEnv.ProgramFiles);
        }
    }

    [Fact]
    public async Task ReadinessReportNamesBothToolsAndTheHostDevices()
    {
        // The second device's flag is set, and it shows up as "Shared". The report is expected to
        // pair each bus ID with a vendor:product ID the test itself never supplies.
        TestEnv.WriteDevices(("1-1", "Morpho MSO 1300 E3", false), ("1-2", "USB Keyboard", true));

        string report = await UsbipCli.GetReadinessReportAsync(CancellationToken.None);

        Assert.Contains("usbipd-win (Host tool): " + UsbipCli.FindUsbipd() + " — version 4.4.0", report);
        Assert.Contains("usbip-win2 (Client tool): " + UsbipCli.FindUsbipClient() + " — version usbip (usbip-win2) 0.9.8.0", report);
        Assert.Matches(@"1-1\s+225d:0001\s+Morpho MSO 1300 E3\s+Not shared", report);
        Assert.Matches(@"1-2\s+225d:0002\s+USB Keyboard\s+Shared", report);
        Assert.Contains("TCP 3240 listening on this PC: no", report);
    }

    [Fact]
    public async Task UsbipWin2InstallerWithTheWrongChecksumIsDeletedAndNotRun()
    {
        // Port 0 lets the OS pick a free port, and the URL override sends the installer download
        // to it.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        Environment.SetEnvironmentVariable("SELNEVO_USBIP_WIN2_URL", $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/USBip-0.9.8.0-x64.exe");
        Task serve = Task.Run(async () =>
        {
            using TcpClient client = await server.AcceptTcpClientAsync();
            NetworkStream stream = client.GetStream();
            // The server reads at least one request byte before replying and does not parse it.
            // With throwOnEndOfStream false, the server task does not fault if the client closes
            // first.
            await stream.ReadAtLeastAsync(new byte[4096], 1, throwOnEndOfStream: false);
            // The test expects this tiny script's SHA-256 not to match. Content-Length gives the
            // downloader a total, so its progress can reach 100%.
            byte[] body = Encoding.ASCII.GetBytes("#!/bin/sh\ntouch installed\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        });
        var messages = new List<string>();
        try
        {
            var (ok, result) = await UsbipCli.InstallUsbipWin2Async(messages.Add, CancellationToken.None);

            Assert.False(ok);
            Assert.StartsWith("SHA-256 check failed", result);
            Assert.Contains(messages, m => m.StartsWith("Downloaded 100%"));
            // This assumes the temp path holds no other files during the test. An empty directory
            // then shows the rejected download was deleted.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath()));
            Assert.False(File.Exists(Path.Combine(TestEnv.ProgramFiles, "USBip", "usbip.exe")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELNEVO_USBIP_WIN2_URL", null);
            server.Stop();
            // Awaiting the server task after Stop brings up any exception the fake server threw.
            await serve;
        }
    }

    [Fact]
    public void ParsingRules()
    {
        // The input holds one complete entry, a header with a non-numeric port followed by a URL,
        // and a numeric port with no URL line.
        var (records, ports) = UsbipCli.ParsePortOutput(
            "Imported USB devices\n====================\n" +
            "Port 01: device in use at High Speed(480Mbps)\n       Morpho MSO 1300 (225d:0001)\n       -> usbip://10.1.2.3:3240/1-1\n" +
            "Port xx: garbled\n       -> usbip://10.9.9.9:3240/7-7\n" +
            "Port 04: device in use at Full Speed(12Mbps)\n       identity unavailable\n");

        var record = Assert.Single(records);
        Assert.Equal((1, "10.1.2.3", "1-1", "Morpho MSO 1300 (225d:0001)"), (record.Port, record.HostIp, record.BusId, record.DeviceName));
        // Port 4 counts as in use even though no record is built for it. The "xx" header and the
        // URL under it add nothing.
        Assert.Equal(new[] { 1, 4 }, ports.Order());
        Assert.True(UsbipCli.SameEndpoint(record, "10.1.2.3", "1-1"));
        Assert.False(UsbipCli.SameEndpoint(record, "10.1.2.3", "1-2"));

        Assert.True(UsbipCli.RemoteListContainsBus(" - 10.1.2.3\n        1-1: Morpho (225d:0001)\n           : USB\\VID", "1-1"));
        // "1-10" must not match "1-1", so bus IDs are compared whole, not by prefix.
        Assert.False(UsbipCli.RemoteListContainsBus("        1-10: Other (1234:5678)", "1-1"));
        Assert.True(UsbipCli.IsValidBusId("2-4.1"));
        // A shell separator makes a bus ID invalid, and a public address is refused as a host IP.
        Assert.False(UsbipCli.IsValidBusId("1-1;calc"));
        Assert.False(UsbipCli.IsValidHostIp("8.8.8.8"));
    }

    [Fact]
    public async Task RunPastItsTimeoutReportsAnUncertainCompletionWithTheRunningPid()
    {
        // A 300 ms limit on a 30-second sleep forces the timeout path.
        var result = await UsbipCli.RunAsync("sleep", new[] { "30" }, elevated: false, CancellationToken.None, TimeSpan.FromMilliseconds(300));

        Assert.False(result.Ok);
        Assert.True(result.CompletionUncertain);
        Assert.True(UsbipCli.IsProcessRunning(result.RunningProcessId));
        // The timed-out process is still running, so the test ends it by the reported PID.
        System.Diagnostics.Process.GetProcessById(result.RunningProcessId!.Value).Kill();
    }

    [Fact]
    public async Task RdLeaseRefusesAPort11100ListenerThatIsNotTheVerifiedIdemiaService()
    {
        var squatter = new TcpListener(IPAddress.Loopback, 11100);
        squatter.Start();
        try
        {
            var session = new SessionState();
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => LocalRdServiceLease.PauseIfNeededAsync(session, new[] { 11100, 11101 }, null, CancellationToken.None));
            Assert.StartsWith("Port 11100 is in use on this PC by a local service.", error.Message);
            // After the refusal no restore is pending, so nothing is marked to be restarted later.
            Assert.False(session.HasPendingRdRestore);
        }
        finally
        {
            squatter.Stop();
        }
    }
}
