namespace BrineZo.Sources.Windows;

/// <summary>One consent-folder entry as read from the registry.</summary>
public sealed record UsageRecord(string Id, bool Packaged, long Start, long Stop)
{
    /// <summary>
    /// In use only once started and not yet stopped; a zero Start never counts.
    /// </summary>
    public bool InUse => Start > 0 && Stop == 0;

    /// <summary>Absolute exe path; null for packaged apps, which have no exe path. '#' becomes this
    /// system's separator ('\' on Windows), so that Path finds the exe's name here too.</summary>
    public string? ExePath => Packaged ? null : Id.Replace('#', Path.DirectorySeparatorChar);
}

public sealed record UsageSnapshot(bool Readable, bool Allowed, IReadOnlyList<UsageRecord> Records)
{
    /// <summary>
    /// Shared instance: unreadable also reports not allowed, with no records.
    /// </summary>
    public static UsageSnapshot Unreadable { get; } = new(false, false, Array.Empty<UsageRecord>());
}

public sealed record DeviceUser(string Id, string Name);
