using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace SelneVo.Services;

/// <summary>Who listens on a local RD port.</summary>
internal static class RdPortScanner
{
    public const int FirstRdPort = 11100;
    public const int LastRdPort = 11120;

    /// <summary>
    /// Whether a TCP listener holds the port, and its process where Windows tells it (name and pid
    /// are null elsewhere).
    /// </summary>
    public static (bool InUse, string? ProcessName, int? ProcessId) GetPortListenerInfo(int port)
    {
        bool inUse = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port);
        if (!inUse) return (false, null, null);
        int? pid = FindListenerProcessId(port);
        if (pid is null) return (true, null, null);
        try
        {
            using Process process = Process.GetProcessById(pid.Value);
            return (true, process.ProcessName, pid);
        }
        catch
        {
            return (true, null, pid);
        }
    }

    /// <summary>True only when the port's listener is the IDEMIA L1 RD service executable.</summary>
    public static bool IsVerifiedIdemiaL1Listener(int port)
    {
        int? pid = FindListenerProcessId(port);
        if (pid is null) return false;
        try
        {
            using Process process = Process.GetProcessById(pid.Value);
            string path = process.MainModule?.FileName ?? "";
            return path.Contains(@"\IdemiaL1RdService\", StringComparison.OrdinalIgnoreCase)
                && path.EndsWith(@"\RDService\IdemiaInteractiveL1RDService.exe", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private const int AfInet = 2;
    private const int TcpTableOwnerPidListener = 3;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int family, int tableClass, uint reserved);

    /// <summary>The owning process of an IPv4 listener, from the Windows TCP table.</summary>
    private static int? FindListenerProcessId(int port)
    {
        if (!OperatingSystem.IsWindows()) return null;
        int size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidListener, 0);
        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidListener, 0) != 0) return null;
            // MIB_TCPTABLE_OWNER_PID: a row count, then rows of six DWORDs
            // (state, local address, local port, remote address, remote port, owning pid).
            int rows = Marshal.ReadInt32(table);
            for (int i = 0; i < rows; i++)
            {
                IntPtr row = table + 4 + i * 24;
                int localPort = (Marshal.ReadByte(row, 8) << 8) | Marshal.ReadByte(row, 9);
                if (localPort == port) return Marshal.ReadInt32(row, 20);
            }
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }
}
