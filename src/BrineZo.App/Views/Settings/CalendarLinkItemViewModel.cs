using Avalonia.Controls;

namespace BrineZo.App.Views.Settings;

/// <summary>One calendar-link row shown in the settings UI. Immutable view-model
/// type so the AXAML ItemsControl template binds cleanly without an adapter.
/// Standalone record (not nested in the section control) so the same type is
/// reusable by sibling sections / tests without dragging the whole control.
/// `Masked` is the link with its person-specific part hidden, so the user
/// sees which one of their links succeeded vs failed at a glance.</summary>
public sealed record CalendarLinkItemViewModel(
    string Id,
    string Label,
    string Masked,
    string Status,        // e.g. "Connected · 4 meetings fetched"
    bool IsProblem);
