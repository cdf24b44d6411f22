// Stands in for Microsoft.Win32.Registry (the Windows registry) in the Linux configuration:
// HKEY_CURRENT_USER kept in a JSON file, see RegistryKey.cs. Only the members the code calls.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", writable: true);
}
