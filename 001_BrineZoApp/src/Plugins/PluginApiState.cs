namespace BrineZo.App.Plugins;

/// <summary>The plugin API's listener as the settings and the tray menu show it.</summary>
public sealed record PluginApiState(PluginApiStatus Status, int Port)
{
    public static readonly PluginApiState Off = new(PluginApiStatus.Off, 0);

    /// <summary>What stops programs from connecting, in words; null while listening or off.</summary>
    public string? Problem => Status switch
    {
        PluginApiStatus.PortInUse => $"Port {Port} is in use by another program.",
        PluginApiStatus.Failed => "BrineZo couldn't start listening for programs.",
        _ => null,
    };
}
