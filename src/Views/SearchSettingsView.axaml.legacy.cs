/*
 * Code-behind for the search settings page; the constructor loads its markup through the Avalonia
 * loader.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Jalvotia.Views;

public class SearchSettingsView : UserControl
{
    public SearchSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips the markup load and leaves the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
