/*
 * A status source that starts, stops and disposes asynchronously, raising Reported with a SourceId
 * and strings, and StateChanged with a SourceState.
 */
namespace BrineZo.Core.Sources;

public interface IStatusSource : IAsyncDisposable
{
    SourceKind Kind { get; }

    SourceState State { get; }

    event Action<SourceId, IReadOnlyCollection<string>> Reported;

    event Action<SourceState> StateChanged;

    Task StartAsync(CancellationToken ct = default);

    Task StopAsync();
}
