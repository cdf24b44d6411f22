namespace BrineZo.App.Plugins;

/// <summary>Whether the plugin API's listener is up.</summary>
public enum PluginApiStatus
{
    Off,
    Listening,
    PortInUse,
    Failed,
}
