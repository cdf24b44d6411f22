namespace BrineZo.App.Plugins;

/// <summary>Whether the plugin API's listener holds its port.</summary>
public enum PluginApiStatus
{
    Off,
    Listening,
    PortInUse,
    Failed,
}

/// <summary>The plugin API's listener as the settings and the menu show it.</summary>
public sealed record PluginApiState(PluginApiStatus Status, int Port)
{
    public static PluginApiState Off { get; } = new(PluginApiStatus.Off, 0);

    /// <summary>What the settings page says is wrong, or null when nothing is.</summary>
    public string? Problem => Status switch
    {
        PluginApiStatus.PortInUse => $"Port {Port} is taken by another program: choose another port.",
        PluginApiStatus.Failed => $"BrineZo couldn't listen on port {Port}.",
        _ => null,
    };
}
