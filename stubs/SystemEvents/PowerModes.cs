// Stands in for Microsoft.Win32.PowerModes in the Linux configuration (README, "Stand-ins"); the
// values are Windows' own.
namespace Microsoft.Win32;

/// <summary>What a power event reports.</summary>
public enum PowerModes
{
    Resume = 1,
    Suspend = 3,
}
