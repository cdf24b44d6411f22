/*
 * Repairs a deserialized AppSettings record so the rest of the program sees a consistent shape.
 * Normalize rebuilds it section by section: any missing nested section is replaced by the matching
 * section of a freshly constructed AppSettings. Each section then goes through a private helper
 * that clamps numbers, resets undefined enum values, drops malformed or duplicate list entries and
 * caps list lengths. Plugins is cleaned first because Levels needs the approved plugin signals to
 * decide which override names are legal. Night is public so callers outside Normalize can fold old
 * night choices the same way.
 */
using BrineZo.Core.Plugins;
using BrineZo.Core.Wled;

namespace BrineZo.Core.Settings;

/// Forces a loaded (possibly hand-edited) settings file into legal bounds. Clamps, never rejects.
public static class SettingsNormalizer
{
    public static AppSettings Normalize(AppSettings? settings)
    {
        // A null input gives a fully default result, because every section below then falls back
        // to the fresh instance.
        var source = settings ?? new AppSettings();
        var fresh = new AppSettings();
        // Keep a nested object the save came without rather than letting it drop to null.
        var app = source.App ?? fresh.App;
        if (!Enum.IsDefined(app.UpdateChannel)) app = app with { UpdateChannel = UpdateChannel.Stable };
        // Computed once up front so the same cleaned section both gates level overrides and is
        // stored back.
        var plugins = Plugins(source.Plugins ?? fresh.Plugins);
        // Built with a `with` expression, so top-level properties not listed here pass through
        // from the source unchanged.
        return source with
        {
            SchemaVersion = AppSettings.CurrentSchemaVersion,
            App = app,
            Meters = Meters(source.Meters),
            Sources = Sources(source.Sources ?? fresh.Sources),
            Levels = Levels(source.Levels ?? fresh.Levels, plugins),
            Plugins = plugins,
            Calendar = Calendar(source.Calendar ?? fresh.Calendar),
            Hold = Hold(source.Hold ?? fresh.Hold),
            Look = Look(source.Look ?? fresh.Look),
            Labels = Labels(source.Labels ?? fresh.Labels),
        };
    }

    private static IReadOnlyList<MeterEntry> Meters(IReadOnlyList<MeterEntry> meters)
    {
        var kept = new List<MeterEntry>();
        // A null list is treated as empty, which is why Normalize passes Meters without a fresh
        // fallback.
        foreach (var m in meters ?? [])
        {
            if (m is null) continue;
            var mac = Validation.NormalizeMac(m.Mac);
            // The first entry for a MAC wins, compared after normalizing, so "AA:BB:CC:DD:EE:FF"
            // and "aabb.ccdd.eeff" both become "aabbccddeeff" and the second is dropped.
            if (mac is null || kept.Any(e => e.Mac == mac)) continue;
            kept.Add(m with
            {
                Mac = mac,
                Edition = Enum.IsDefined(m.Edition) ? m.Edition : Edition.Unknown,
                // The cached connection stays valid only while it's well-formed.
                LastIp = Validation.IsIpv4(m.LastIp) ? m.LastIp!.Trim() : null,
                LastPort = Validation.IsComPort(m.LastPort) ? m.LastPort!.ToUpperInvariant() : null,
                // A fingerprint is 16 lowercase hex digits; anything else is dropped.
                PresetsHash = m.PresetsHash is { Length: 16 } h && h.All(char.IsAsciiHexDigitLower) ? h : null,
            });
        }
        return kept;
    }

    private static SourcesSection Sources(SourcesSection s)
    {
        var fresh = new SourcesSection();
        var mic = s.Microphone ?? fresh.Microphone;
        // Deduplication by Id ignores case and keeps the first entry; the MaxExcludedApps cap of
        // 50 applies after it, so duplicates never use up slots.
        var excluded = (mic.ExcludedApps ?? [])
            .Where(a => a is not null && !string.IsNullOrWhiteSpace(a.Id))
            .DistinctBy(a => a.Id, StringComparer.OrdinalIgnoreCase)
            .Select(a => a with
            {
                // A missing name falls back to the exe, so the list never shows a blank row.
                Name = string.IsNullOrWhiteSpace(a.Name) ? a.Id : a.Name,
            }).Take(Validation.MaxExcludedApps).ToList();
        // PollMinutes is clamped to 1–60 below, so 0 becomes 1 and 90 becomes 60.
        var link = s.CalendarLink ?? fresh.CalendarLink;
        // A new object rather than `with`, so any SourcesSection property not listed here returns
        // to its default.
        return new SourcesSection
        {
            Camera = Camera(s.Camera ?? fresh.Camera),
            Microphone = mic with { ExcludedApps = excluded },
            TeamsLocal = s.TeamsLocal ?? fresh.TeamsLocal,
            Microsoft = s.Microsoft ?? fresh.Microsoft,
            Slack = s.Slack ?? fresh.Slack,
            CalendarLink = link with { PollMinutes = Math.Clamp(link.PollMinutes, 1, 60) },
            Agents = Agents(s.Agents ?? fresh.Agents),
        };
    }

    private static AgentsSection Agents(AgentsSection a)
    {
        // An unset tool defaults by identity — Claude is on, Codex waits for the user to turn it on.
        var tools = a.Tools ?? new AgentToolsSection();
        // Only an explicit Hooks survives. Any other mode, including Off or a missing entry,
        // becomes Files for Claude and Off for Codex, so Claude can never end up off.
        var claude = tools.Claude?.Mode == AgentConnection.Hooks ? AgentConnection.Hooks : AgentConnection.Files;
        var codex = tools.Codex?.Mode == AgentConnection.Hooks ? AgentConnection.Hooks : AgentConnection.Off;
        // Stack keeps Lip and turns every other value, defined or not, into Off.
        return a with
        {
            Tools = new AgentToolsSection
            {
                Claude = new AgentToolSection { Mode = claude },
                Codex = new AgentToolSection { Mode = codex },
            },
            Nudge = Enum.IsDefined(a.Nudge) ? a.Nudge : AgentNudge.Repeat,
            Color = Validation.NormalizeColor(a.Color) ?? AgentsSection.DefaultColor,
            Stack = a.Stack == AgentStack.Lip ? AgentStack.Lip : AgentStack.Off,
        };
    }

    private static CameraSection Camera(CameraSection c)
    {
        var fresh = new CameraSection();
        // AfterFlash is range-checked on its integer value from 0 through DoNotDisturb, so the
        // accepted set follows the Status enum's numeric order. FlashSeconds must exactly match
        // one of the listed choices.
        return c with
        {
            FlashSeconds = CameraSection.FlashSecondsChoices.Contains(c.FlashSeconds) ? c.FlashSeconds : fresh.FlashSeconds,
            AfterFlash = (int)c.AfterFlash is >= 0 and <= (int)Status.DoNotDisturb ? c.AfterFlash : fresh.AfterFlash,
        };
    }

    private static LevelsSection Levels(LevelsSection l, PluginsSection plugins)
    {
        // Only editable labels and plugin signals can be overridden; unknown names are dropped.
        var editable = LevelMap.Default.Entries.Keys
            .ToDictionary(k => k.ToString(), k => k, StringComparer.OrdinalIgnoreCase);
        foreach (var key in SettingsMapping.PluginDefaults(plugins).Keys)
            editable[key.ToString()] = key;
        var overrides = new Dictionary<string, Status?>();
        foreach (var (name, value) in l.Overrides ?? new Dictionary<string, Status?>())
        {
            // A null value is kept as its own entry, distinct from the name being absent.
            if (name is not null && editable.TryGetValue(name, out var key) && (value is null || Enum.IsDefined(value.Value)))
                overrides[key.ToString()] = value;
        }

        // Undefined sources and Plugin, TeamsLog and Agents are removed and repeats dropped,
        // keeping each first position.
        var ranking = (l.Ranking ?? [])
            .Where(r => Enum.IsDefined(r) && r != SourceId.Plugin && r != SourceId.TeamsLog
                        && r != SourceId.Agents)
            .Distinct().ToList();
        // Missing defaults are appended in default order, so a saved list naming one source puts
        // it first, followed by the rest.
        ranking.AddRange(Combiner.DefaultRanking.Where(r => !ranking.Contains(r)));

        return new LevelsSection
        {
            Overrides = overrides,
            // A file from a build with more combine modes falls back to the default.
            CombineMode = Enum.IsDefined(l.CombineMode) ? l.CombineMode : CombineMode.HighestWins,
            Ranking = ranking,
        };
    }

    private static LabelsSection Labels(LabelsSection l)
    {
        var names = new Dictionary<string, string>();
        foreach (var (key, raw) in l.Names ?? new Dictionary<string, string>())
        {
            // A name is kept only if both its key and its text pass; entries are stored under
            // LevelLabels.Key, so two keys that resolve to the same level leave one entry, the
            // later.
            var level = LevelLabels.FromKey(key);
            var text = LevelLabels.Clean(raw);
            if (level is not null && text is not null)
                names[LevelLabels.Key(level.Value)] = text;
        }
        return new LabelsSection
        {
            Pack = Enum.IsDefined(l.Pack) ? l.Pack : LabelPack.Meeting,
            Names = names,
        };
    }

    private static PluginsSection Plugins(PluginsSection p)
    {
        // Approve only what fits the contract — a bad entry shouldn't drop the whole integration,
        // it simply doesn't recolor the lights.
        var approved = new List<PluginEntry>();
        foreach (var entry in p.Approved ?? [])
        {
            // Invalid and repeated ids are skipped before the count check, so only approved
            // entries count toward MaxPlugins; once the cap is reached, scanning stops.
            if (entry is null || !PluginRules.IsValidId(entry.Id) || approved.Any(a => a.Id == entry.Id)) continue;
            if (approved.Count == PluginRules.MaxPlugins) break;
            var signals = new List<PluginSignalEntry>();
            foreach (var signal in entry.Signals ?? [])
            {
                // Unlike the plugin loop this continues past the cap, but nothing more is added.
                // Names that clash with level signals are refused, as are repeats.
                if (signal is null || !PluginRules.IsValidSignal(signal.Name)
                    || PluginRules.IsLevelSignal(signal.Name) || signals.Any(x => x.Name == signal.Name)
                    || signals.Count == PluginRules.MaxSignals) continue;
                var suggest = signal.Suggest is { } s && PluginRules.IsApiLevel(s) ? s : (Status?)null;
                signals.Add(new PluginSignalEntry(signal.Name, PluginRules.CleanText(signal.Label, PluginRules.MaxLabelLength) ?? signal.Name, suggest));
            }
            // Wants becomes the subset of KnownWants present in the entry, matched
            // case-sensitively and in KnownWants' own order, so unknown values and repeats vanish.
            approved.Add(entry with
            {
                Name = PluginRules.CleanText(entry.Name, PluginRules.MaxNameLength) ?? entry.Id,
                Wants = PluginRules.KnownWants.Where(w => (entry.Wants ?? []).Contains(w, StringComparer.Ordinal)).ToList(),
                Signals = signals,
            });
        }
        return new PluginsSection
        {
            Enabled = p.Enabled,
            Port = p.Port is >= PluginRules.MinPort and <= PluginRules.MaxPort ? p.Port : PluginRules.DefaultPort,
            Approved = approved,
            Categories = p.Categories ?? new CategoriesSection(),
        };
    }

    private static CalendarSection Calendar(CalendarSection c)
    {
        var keywords = new List<string>();
        foreach (var raw in c.FocusKeywords ?? [])
        {
            var k = raw?.Trim() ?? "";
            // Keywords are trimmed, then blank or overlong ones are skipped; repeats that differ
            // only in case keep the first spelling, and at most MaxKeywords (20) are kept.
            if (k.Length is < 1 or > Validation.MaxKeywordLength
                || keywords.Contains(k, StringComparer.OrdinalIgnoreCase)
                || keywords.Count >= Validation.MaxKeywords) continue;
            keywords.Add(k);
        }
        return c with { FocusKeywords = keywords };
    }

    private static HoldSection Hold(HoldSection h)
    {
        return new HoldSection
        {
            Mode = Enum.IsDefined(h.Mode) ? h.Mode : HoldMode.UntilNextChange,
            DurationMinutes = Math.Clamp((int)Math.Round(h.DurationMinutes / 5d) * 5, 5, 480),
            FlashSeconds = HoldSection.FlashSecondsChoices.Contains(h.FlashSeconds) ? h.FlashSeconds : 0,
        };
    }

    /// The old fixed dim choices become one percent; any other saved percent is snapped to
    /// steps of 5 and kept within bounds.
    public static NightSection Night(NightSection night) => night.Action switch
    {
        NightAction.Dim20 => night with { Action = NightAction.Dim, DimPercent = 20 },
        NightAction.Dim50 => night with { Action = NightAction.Dim, DimPercent = 50 },
        NightAction.Off => night with { DimPercent = DimStep(night.DimPercent) },
        _ => night with { Action = NightAction.Dim, DimPercent = DimStep(night.DimPercent) },
    };

    /// <summary>
    /// With midpoints rounded away from zero, 22 gives 20, 37 gives 35, 0 clamps up to 5 and 80
    /// clamps down to 50.
    /// </summary>
    private static int DimStep(int percent)
        => Math.Clamp((int)Math.Round(percent / 5d, MidpointRounding.AwayFromZero) * 5,
            5, 50);

    private static LookSection Look(LookSection k)
    {
        var fresh = new LookSection();
        // From == To would read as "always on" — reset both rather than leave a degenerate window.
        var night = k.Night ?? fresh.Night;
        if (Validation.NightTimesError(night.From, night.To) is not null) night = night with { From = fresh.Night.From, To = fresh.Night.To };
        // Runs after the time reset, so a window that was reset still has its action folded. Any
        // action other than Dim20, Dim50 or Off, including an undefined one, ends as Dim.
        night = Night(night);
        var rear = k.Rear ?? fresh.Rear;
        // Brightness snaps to 5 and clamps to 10–100, so 47 gives 45 and 3 gives 10. Step turns
        // FlashPerSecond 1.7 into 1.5 and FadeSeconds 0.37 into 0.4, and its two-place rounding
        // removes float noise such as 0.30000000000000004. Colors always returns as many entries
        // as the defaults, dropping any extra. Rear is rebuilt, so FaceColors properties not
        // listed here are reset.
        return k with
        {
            StarColors = Colors(k.StarColors, fresh.StarColors),
            LipColor = Validation.NormalizeColor(k.LipColor) ?? fresh.LipColor,
            FlashColors = Colors(k.FlashColors, fresh.FlashColors),
            FlashPerSecond = Step(k.FlashPerSecond, 1, 3, 0.5, fresh.FlashPerSecond),
            FadeSeconds = Step(k.FadeSeconds, 0, 1, 0.1, fresh.FadeSeconds),
            BrightnessPercent = Math.Clamp(
                (int)Math.Round(k.BrightnessPercent / 5.0) * 5,
                10, 100),
            Faces = Enum.IsDefined(k.Faces) ? k.Faces : FacesMode.Mirror,
            Rear = new FaceColors
            {
                StarColors = Colors(rear.StarColors, fresh.Rear.StarColors),
                LipColor = Validation.NormalizeColor(rear.LipColor) ?? fresh.Rear.LipColor,
            },
            Night = night,
        };
    }

    // Indexed off the fresh default: a hand-edited short list (or a null entry) keeps its
    // remaining slots instead of losing them too.
    private static IReadOnlyList<string> Colors(IReadOnlyList<string>? colors, IReadOnlyList<string> defaults)
        => defaults.Select((fallback, i) =>
                Validation.NormalizeColor(colors is not null && i < colors.Count ? colors[i] : null) ?? fallback)
            .ToList();

    /// Snapped to its grid; NaN or infinity restores the default rather than leaking onward.
    private static double Step(double value, double min, double max, double step, double fallback)
        => double.IsNaN(value) || double.IsInfinity(value)
            ? fallback
            : Math.Clamp(Math.Round(Math.Round(value / step) * step, 2), min, max);

}
