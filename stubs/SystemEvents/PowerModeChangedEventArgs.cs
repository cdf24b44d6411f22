// Stands in for Microsoft.Win32.PowerModeChangedEventArgs in the Linux configuration (README,
// "Stand-ins").
namespace Microsoft.Win32;

/// <summary>A power event: the machine going to sleep or waking up.</summary>
public class PowerModeChangedEventArgs(PowerModes mode) : EventArgs
{
    public PowerModes Mode { get; } = mode;
}
