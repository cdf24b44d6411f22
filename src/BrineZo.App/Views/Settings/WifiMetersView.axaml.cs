using Avalonia.Controls;

namespace BrineZo.App.Views.Settings;

/// <summary>The Meters page's part for new meters on the Wi-Fi: search, add by address, claim by a tap.</summary>
public partial class WifiMetersView : UserControl
{
    public WifiMetersView() => InitializeComponent();
}
