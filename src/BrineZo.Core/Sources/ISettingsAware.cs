/*
 * Lets a component receive an AppSettings instance through SettingsChanged.
 */
using BrineZo.Core.Settings;

namespace BrineZo.Core.Sources;

public interface ISettingsAware
{
    void SettingsChanged(AppSettings settings);
}
