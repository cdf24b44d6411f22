/*
 * Plugin error codes held as const strings, so their values are compiled into every caller that
 * uses them.
 */
namespace BrineZo.Core.Plugins;

public static class PluginError
{
    public const string BadTtl = "bad_ttl";
    public const string BadSignal = "bad_signal";
    public const string UnknownSignal = "unknown_signal";
    public const string TooManySignals = "too_many_signals";
    public const string BadLevel = "bad_level";
    public const string Stopped = "plugin_off";
}
