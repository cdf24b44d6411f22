using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrineZo.App.Views.Settings;

public class LevelsPage : UserControl
{
    public LevelsPage() => InitializeComponent();

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0"), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
