/*
 * Finds processes named "claude" in the current Windows session, reads each one's executable path
 * through kernel32, and reports whether any looks like the desktop app rather than the claude-code
 * tool. IsRunning passes Paths into Any, which tests each path with IsDesktop. A path that can't
 * be read arrives as null and counts as desktop.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace BrineZo.App.Assistants;

/// Asks Windows whether the desktop Claude app is running in this session.
[SupportedOSPlatform("windows")]
public static class ClaudeDesktopProbe
{
    /// <summary>
    /// Limited query access right, which is enough for QueryFullProcessImageName.
    /// </summary>
    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(
        uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true,
        CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public static bool IsRunning()
        => Any(Paths());

    /// Desktop bundles (WindowsApps) and the installer's copy
    /// (LocalAppData\AnthropicClaude) are the desktop app, unless the
    /// path lies under a claude-code folder. An unknown path counts as desktop.
    public static bool Any(IEnumerable<string?> processPaths)
        => processPaths.Any(IsDesktop);

    public static bool IsDesktop(string? path)
    {
        if (path is null) return true;
        // Forward slashes become backslashes so the folder checks match either separator, e.g.
        // "C:/x/claude-code/claude.exe" is still excluded.
        var normalized = path.Replace('/', '\\');
        // This check runs first, so a claude-code folder wins over either desktop marker.
        if (normalized.Contains(@"\claude-code\", StringComparison.OrdinalIgnoreCase))
            return false;
        return normalized.Contains(@"\WindowsApps\Claude_", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains(@"\AnthropicClaude\", StringComparison.OrdinalIgnoreCase);
    }

    private static List<string?> Paths()
    {
        var session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        var paths = new List<string?>();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("claude"))
        {
            using (process)
            {
                try
                {
                    // Processes in other sessions, such as another signed-in user's, are skipped.
                    if (process.SessionId != session) continue;
                    paths.Add(ImagePath(process.Id));
                }
                catch (Exception ex) when (ex is InvalidOperationException
                    or System.ComponentModel.Win32Exception)
                {
                    // Exited between the scan and the query.
                }
            }
        }
        return paths;
    }

    private static string? ImagePath(int pid)
    {
        var handle = OpenProcess(QueryLimitedInformation, false, pid);
        // A failed open returns null, which IsDesktop counts as desktop.
        if (handle == IntPtr.Zero) return null;
        try
        {
            var name = new StringBuilder(1024);
            // size goes in as the buffer capacity of 1024 and comes back as the characters
            // written, which trims the result.
            var size = name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size)
                ? name.ToString(0, size) : null;
        }
        finally { CloseHandle(handle); }
    }
}
