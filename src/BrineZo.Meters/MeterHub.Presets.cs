using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>Keeping each meter's own presets in step with the look.</summary>
public sealed partial class MeterHub
{
    /// <summary>
    /// Writes the look's presets to a connected meter whose saved hash differs, then raises
    /// <see cref="PresetsWritten"/> so the hash is kept with the claim. Nothing is written without a
    /// look, a known layout or a connected driver, while another write to the meter runs, or within
    /// <see cref="PresetRetry"/> of a failed write.
    /// </summary>
    private async Task SyncPresetsAsync(Session session, CancellationToken ct)
    {
        LookSettings? look;
        MeterLayout? layout;
        string? hash;
        lock (_lock)
        {
            look = _look;
            layout = session.Layout;
            hash = layout != null ? HashFor(layout) : null;
        }
        var driver = session.Driver;
        if (look == null || layout == null || hash == null || driver is not { IsConnected: true }
            || session.Meter.PresetsHash == hash
            || session.PresetFailedAt is { } failed && _time.GetUtcNow() - failed < PresetRetry
            || !await session.Writing.WaitAsync(0, ct))
            return;
        try
        {
            await driver.SavePresetsAsync(PresetWriter.Build(layout, look), ct);
            session.PresetFailedAt = null;
            session.Meter = session.Meter with { PresetsHash = hash };
        }
        catch (MeterLinkException)
        {
            session.PresetFailedAt = _time.GetUtcNow();
            return;
        }
        catch (ObjectDisposedException)
        {
            // The driver was swapped or dropped mid-write; the next connect syncs again.
            return;
        }
        finally
        {
            session.Writing.Release();
        }
        PresetsWritten?.Invoke(session.Meter.Mac, hash);
        Changed?.Invoke();
    }
}
