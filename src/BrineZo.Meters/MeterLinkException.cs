namespace BrineZo.Meters;

/// <summary>
/// A meter couldn't be reached, didn't answer in time, or answered with something the app can't
/// use. Links turn every failure into this one type, so discovery and the drivers catch just it.
/// </summary>
public sealed class MeterLinkException : Exception
{
    public MeterLinkException(string message) : base(message)
    {
    }

    public MeterLinkException(string message, Exception inner) : base(message, inner)
    {
    }
}
