using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace BrineZo.App.Plugins;

/// <summary>The program at the other end of a loopback connection, as far as the platform tells it.</summary>
public sealed record RequestingProgram(string Path)
{
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>
    /// The owner of the connection from <paramref name="peer"/> to our <paramref name="serverPort"/>:
    /// on Windows from the TCP table and the process's image name, on Linux from /proc. Null when it
    /// can't be told (the process is gone, or belongs to someone we may not look at).
    /// </summary>
    public static RequestingProgram? Of(IPEndPoint peer, int serverPort)
    {
        try
        {
            var path = OperatingSystem.IsWindows() ? WindowsOwner(peer.Port, serverPort)
                : OperatingSystem.IsLinux() ? LinuxOwner(peer.Port, serverPort) : null;
            return string.IsNullOrEmpty(path) ? null : new RequestingProgram(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException or FormatException)
        {
            return null;
        }
    }

    /// <summary>The client end of the connection is the row whose local port is the peer's port
    /// and whose remote port is ours.</summary>
    [SupportedOSPlatform("windows")]
    private static string? WindowsOwner(int peerPort, int serverPort)
    {
        const int AfInet = 2, TcpTableOwnerPidAll = 5, RowInts = 6;
        var size = 0;
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
        var table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, AfInet, TcpTableOwnerPidAll, 0) != 0) return null;
            var rows = Marshal.ReadInt32(table);
            for (var i = 0; i < rows; i++)
            {
                // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote
                // port, pid; ports in network order in the low 16 bits.
                var row = table + 4 + i * RowInts * 4;
                int Port(int field) => (ushort)IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row, field * 4));
                if (Port(2) == peerPort && Port(4) == serverPort)
                    return ImagePath(Marshal.ReadInt32(row, 5 * 4));
            }
            return null;
        }
        finally { Marshal.FreeHGlobal(table); }
    }

    [SupportedOSPlatform("windows")]
    private static string? ImagePath(int pid)
    {
        var process = OpenProcess(0x1000, false, pid);   // limited information is enough for the name
        if (process == IntPtr.Zero) return null;
        try
        {
            var name = new StringBuilder(1024);
            var length = name.Capacity;
            return QueryFullProcessImageName(process, 0, name, ref length) ? name.ToString(0, length) : null;
        }
        finally { CloseHandle(process); }
    }

    /// <summary>The socket's inode from /proc/net/tcp, then the process holding it among those we
    /// may look at.</summary>
    private static string? LinuxOwner(int peerPort, int serverPort)
    {
        string? inode = null;
        foreach (var line in File.ReadLines("/proc/net/tcp").Skip(1))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length > 9 && int.Parse(f[1][^4..], NumberStyles.HexNumber) == peerPort
                && int.Parse(f[2][^4..], NumberStyles.HexNumber) == serverPort)
            { inode = f[9]; break; }
        }
        if (inode is null) return null;
        var target = "socket:[" + inode + "]";
        foreach (var process in Directory.EnumerateDirectories("/proc").Where(d => System.IO.Path.GetFileName(d).All(char.IsAsciiDigit)))
        {
            try
            {
                if (Directory.EnumerateFiles(System.IO.Path.Combine(process, "fd")).Any(fd => new FileInfo(fd).LinkTarget == target))
                    return new FileInfo(System.IO.Path.Combine(process, "exe")).LinkTarget;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
