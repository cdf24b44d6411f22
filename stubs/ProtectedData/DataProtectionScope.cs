// Stands in for System.Security.Cryptography.DataProtectionScope (from the ProtectedData package,
// Windows only) in the Linux configuration.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}
