/*
 * Immutable, init-only records for the display look: star and lip colors, flash and fade timing,
 * brightness, face mode, rear-face colors and a night schedule. Property initializers supply every
 * default, so a record built with no values is complete.
 */
namespace BrineZo.Core.Settings;

public sealed record LookSection
{
    public const string Gold = "#F0C850";
    public const string SoftWhite = "#F3EAD8";

    public IReadOnlyList<string> StarColors { get; init; } = new[] { Gold, Gold, Gold, Gold, Gold, Gold };

    public bool PerLevelColors { get; init; }

    public bool AccentLight { get; init; } = true;
    public string LipColor { get; init; } = SoftWhite;

    public IReadOnlyList<string> FlashColors { get; init; } = new[] { "#FF3B55", "#4A83FF" };
    public double FlashPerSecond { get; init; } = 2.0;
    public double FadeSeconds { get; init; } = 0.3;
    public int BrightnessPercent { get; init; } = 40;

    public FacesMode Faces { get; init; } = FacesMode.Mirror;
    /// <summary>
    /// Rear colors start as the same six Gold stars and SoftWhite lip as the front.
    /// </summary>
    public FaceColors Rear { get; init; } = new();
    public NightSection Night { get; init; } = new();
}

public sealed record FaceColors
{
    public IReadOnlyList<string> StarColors { get; init; } = new[] { LookSection.Gold, LookSection.Gold, LookSection.Gold, LookSection.Gold, LookSection.Gold, LookSection.Gold };
    public string LipColor { get; init; } = LookSection.SoftWhite;
}

public sealed record NightSection
{
    public bool Enabled { get; init; }
    public TimeOnly From { get; init; } = new(19, 0);
    /// <summary>
    /// The default window of 19:00 to 07:00 crosses midnight, so From is later than To.
    /// </summary>
    public TimeOnly To { get; init; } = new(7, 0);
    public NightAction Action { get; init; } = NightAction.Dim;
    public int DimPercent { get; init; } = 20;
}
