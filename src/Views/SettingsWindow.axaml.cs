/*
 * Code-behind of the settings window; the side list and the page come from its view model.
 */
using Avalonia.Controls;

namespace Jalvotia.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }
}
