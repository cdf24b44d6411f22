using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.Tests.Core;

/// <summary>Night dim or off: the window, what it does to the light, and the old dim choices.</summary>
public sealed class NightScheduleTests
{
    [Theory]
    [InlineData("22:00", "06:00", "23:30", true, 390)]
    [InlineData("22:00", "06:00", "05:59", true, 1)]
    [InlineData("22:00", "06:00", "06:00", false, 1440)]
    [InlineData("22:00", "06:00", "21:59", false, 481)]
    [InlineData("09:00", "17:00", "09:00", true, 480)]
    [InlineData("09:00", "17:00", "17:00", false, 1440)]
    [InlineData("08:00", "08:00", "08:00", false, 1440)]
    public void The_window_opens_at_from_and_closes_at_to_across_midnight(string from, string to, string at, bool active, int endsIn)
    {
        var night = new NightSection { Enabled = true, From = TimeOnly.Parse(from), To = TimeOnly.Parse(to) };
        var local = new DateTime(2025, 3, 4) + TimeOnly.Parse(at).ToTimeSpan();

        Assert.Equal(active, NightSchedule.IsActive(night, local));
        Assert.Equal(local.AddMinutes(endsIn), NightSchedule.EndsAt(night, local));
        Assert.False(NightSchedule.IsActive(night with { Enabled = false }, TimeOnly.Parse(at)));
    }

    [Theory]
    [InlineData(NightAction.Dim, 20, 40, false, 20)]
    [InlineData(NightAction.Dim, 20, 10, false, 10)]
    [InlineData(NightAction.Dim50, 20, 80, false, 50)]
    [InlineData(NightAction.Off, 20, 40, true, 40)]
    public void In_the_window_the_light_dims_to_at_most_the_night_level_or_goes_off(
        NightAction action, int dimPercent, int brightness, bool off, int shown)
    {
        var night = new NightSection { Enabled = true, Action = action, DimPercent = dimPercent };

        Assert.Equal(new NightEffect(true, off, shown, action), NightSchedule.Effect(night, new TimeOnly(23, 0), brightness));
        Assert.Equal(new NightEffect(false, false, brightness), NightSchedule.Effect(night, new TimeOnly(12, 0), brightness));
    }

    [Theory]
    [InlineData(NightAction.Dim20, 33, NightAction.Dim, 20)]
    [InlineData(NightAction.Dim50, 33, NightAction.Dim, 50)]
    [InlineData(NightAction.Off, 33, NightAction.Off, 35)]
    [InlineData(NightAction.Dim, 2, NightAction.Dim, 5)]
    [InlineData(NightAction.Dim, 99, NightAction.Dim, 50)]
    public void The_old_dim_choices_fold_into_a_percent_on_steps_of_five(NightAction action, int percent, NightAction wantAction, int wantPercent)
    {
        var night = SettingsNormalizer.Night(new NightSection { Action = action, DimPercent = percent });

        Assert.Equal((wantAction, wantPercent), (night.Action, night.DimPercent));
    }
}
