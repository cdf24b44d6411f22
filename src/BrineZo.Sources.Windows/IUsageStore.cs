namespace BrineZo.Sources.Windows;

/// <summary>
/// One capability's record of which apps use the device. Read gives the whole answer at once;
/// Watch calls back when it may have changed, so the source re-reads at once.
/// </summary>
public interface IUsageStore
{
    UsageSnapshot Read();

    IDisposable Watch(Action changed);
}
