/*
 * WLED edition, meter touch and plugin effect enumerations, with Unknown as the default edition.
 */
namespace BrineZo.Core.Wled;

public enum Edition
{
    Unknown,
    Desk,
    Doorway,
}

public enum MeterTouch
{
    Tap,
    Hold,
    DoubleTap,
    Set,
}

public enum PluginEffect
{
    LipPulse,
    StarSweep,
    FlashShort,
}
