namespace BrineZo.App.Views.Wizard;

/// <summary>One entry of the wizard's step strip: its number and title, and whether it is done,
/// the current one, or still to come.</summary>
public sealed record StepItem(int Number, string Title, bool IsDone, bool IsCurrent)
{
    public bool IsUpcoming => !IsDone && !IsCurrent;
}
