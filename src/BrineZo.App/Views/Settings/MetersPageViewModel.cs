/*
 * Keeps one card per claimed meter in step with each app snapshot, and passes the snapshot on to
 * the Wi-Fi section. Update drops cards whose address has left the snapshot. It then walks the
 * snapshot's meters in order, reusing the card whose address matches ignoring case, or adding a
 * new one, and refreshes each. Cards reach the commands and the dialog owner through this page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Meters;
using BrineZo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// The page for the meters you've already chosen: what each one shows, and taking one back.
/// </summary>
public sealed partial class MetersPageViewModel : PageViewModel
{
    public ObservableCollection<MeterCardViewModel> Cards { get; } = new();

    public MetersPageViewModel(AppController controller, AppCommands commands, MeterSetup setup,
        Func<Avalonia.Controls.Window?>? owner = null, TimeSpan? tapWindow = null)
    {
        Commands = commands;
        Owner = owner ?? (() => null);
        AddMeterCommand = new RelayCommand(commands.OpenWizard);
        // Wifi must be set before the Update call below, since Update passes the snapshot on to
        // it.
        Wifi = new WifiMetersViewModel(controller, setup, tapWindow);
        Update(controller.Snapshot);
    }

    internal AppCommands Commands { get; }

    /// <summary>The window the confirm for Forget belongs over.</summary>
    internal Func<Avalonia.Controls.Window?> Owner { get; }

    public override SettingsPage Page => SettingsPage.Meters;
    public override string Title => "Meters";
    public override string Description => "Only meters you've claimed follow your status. They all show the same level.";
    public override string HeaderActionText => "Add a meter";
    public override System.Windows.Input.ICommand? HeaderAction => AddMeterCommand;
    public IRelayCommand AddMeterCommand { get; }
    public WifiMetersViewModel Wifi { get; }

    [ObservableProperty] private bool hasMeters;

    public override void Update(AppSnapshot snapshot)
    {
        var wanted = snapshot.Meters.Select(m => m.Mac).ToList();
        // The matches are copied with ToList first, so removing cards doesn't change the
        // collection while it is being walked.
        foreach (var card in Cards.Where(c => !wanted.Contains(c.Mac, StringComparer.OrdinalIgnoreCase)).ToList())
            Cards.Remove(card);

        for (var i = 0; i < snapshot.Meters.Count; i++)
        {
            var view = snapshot.Meters[i];
            var card = Cards.FirstOrDefault(c => string.Equals(c.Mac, view.Mac, StringComparison.OrdinalIgnoreCase));
            if (card is null)
            {
                card = new MeterCardViewModel(view.Mac, this);
                // Cards that already exist keep their place and are not reordered. A new card goes
                // at its index in the snapshot, capped at the end of the list.
                Cards.Insert(Math.Min(i, Cards.Count), card);
            }
            card.Update(view, snapshot.ShownLook, snapshot.Labels);
        }

        HasMeters = Cards.Count > 0;
        Wifi.Update(snapshot);
    }

    public override void Opened() => Wifi.Opened();
}
