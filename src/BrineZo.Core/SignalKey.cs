using BrineZo.Core;

namespace BrineZo.Core;

/// <summary>Natural identity of a signal: its transport (source) plus a name.</summary>
public readonly record struct SignalKey(SourceId Source, string Name)
{
    /// <summary>Formats as "source.name", or "plugin:name" for plugin signals, keeping
    /// differently-transported signals of the same name distinct.</summary>
    public override string ToString() => Source == SourceId.Plugin ? $"plugin:{Name}" : $"{Source}.{Name}";
}
