// Stands in for Microsoft.Win32.SessionEndingEventArgs in the Linux configuration (README,
// "Stand-ins").
namespace Microsoft.Win32;

/// <summary>The session ending: a sign-out or a shutdown.</summary>
public class SessionEndingEventArgs(SessionEndReasons reason) : EventArgs
{
    public SessionEndReasons Reason { get; } = reason;
}
