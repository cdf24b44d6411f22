namespace BrineZo.Meters;

/// <summary>
/// Byte-sized to match the error values an Improv Serial device sends; 0xFF is its "unknown".
/// </summary>
public enum ImprovError : byte
{
    None = 0,
    InvalidRpc = 1,
    UnknownRpc = 2,
    UnableToConnect = 3,
    NotAuthorized = 4,
    Unknown = 0xFF,
}
