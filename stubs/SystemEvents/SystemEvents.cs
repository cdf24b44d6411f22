// Stands in for Microsoft.Win32.SystemEvents in the Linux configuration (README, "Stand-ins"): the
// two events PowerEvents listens to, raised on POSIX signals instead of Windows' power and session
// messages. SIGUSR1 is sleep (Suspend), SIGUSR2 is wake (Resume), SIGHUP is a sign-out and SIGTERM a
// shutdown (SessionEnding). While nothing listens for SessionEnding, SIGHUP and SIGTERM keep their
// default action and end the process.
using System.Runtime.InteropServices;

namespace Microsoft.Win32;

/// <summary>The system's power and session events, raised on POSIX signals.</summary>
public static class SystemEvents
{
    // Linux's numbers for SIGUSR1 and SIGUSR2 (x86-64 and arm64 alike); PosixSignal takes raw numbers.
    private const PosixSignal SigUsr1 = (PosixSignal)10, SigUsr2 = (PosixSignal)12;

    // Kept in a static field: a registration that is collected stops handling its signal.
    private static readonly PosixSignalRegistration[] Registrations =
    [
        PosixSignalRegistration.Create(SigUsr1, c => ChangePowerMode(c, PowerModes.Suspend)),
        PosixSignalRegistration.Create(SigUsr2, c => ChangePowerMode(c, PowerModes.Resume)),
        PosixSignalRegistration.Create(PosixSignal.SIGHUP, c => EndSession(c, SessionEndReasons.Logoff)),
        PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => EndSession(c, SessionEndReasons.SystemShutdown)),
    ];

    /// <summary>Raised on sleep (SIGUSR1) and wake (SIGUSR2), on a thread of its own as on Windows.</summary>
    public static event EventHandler<PowerModeChangedEventArgs>? PowerModeChanged;

    /// <summary>Raised when the session ends: SIGHUP for a sign-out, SIGTERM for a shutdown.</summary>
    public static event EventHandler<SessionEndingEventArgs>? SessionEnding;

    /// <summary>Raises PowerModeChanged; the signal's default action, ending the process, is held back.</summary>
    private static void ChangePowerMode(PosixSignalContext context, PowerModes mode)
    {
        context.Cancel = true;
        PowerModeChanged?.Invoke(null, new PowerModeChangedEventArgs(mode));
    }

    /// <summary>Raises SessionEnding and holds the signal's default action back, as a listener then ends the program itself.</summary>
    private static void EndSession(PosixSignalContext context, SessionEndReasons reason)
    {
        if (SessionEnding is not { } handlers) return;
        context.Cancel = true;
        handlers(null, new SessionEndingEventArgs(reason));
    }
}
