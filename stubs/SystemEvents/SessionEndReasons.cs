// Stands in for Microsoft.Win32.SessionEndReasons in the Linux configuration (README,
// "Stand-ins"); the values are Windows' own.
namespace Microsoft.Win32;

/// <summary>Why the session ends.</summary>
public enum SessionEndReasons
{
    Logoff = 1,
    SystemShutdown = 2,
}
