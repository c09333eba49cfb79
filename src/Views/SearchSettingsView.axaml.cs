/*
 * Code-behind for the search settings page; the constructor loads its markup through the
 * generated InitializeComponent, which takes loadXaml and, when it is false, leaves the control
 * empty.
 */
using Avalonia.Controls;

namespace Jalvotia.Views;

public partial class SearchSettingsView : UserControl
{
    public SearchSettingsView()
    {
        InitializeComponent();
    }
}
