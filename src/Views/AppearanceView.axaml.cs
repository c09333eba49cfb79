/*
 * Code-behind that only builds the view from its markup.
 */
using Avalonia.Controls;

namespace Jalvotia.Views;

public partial class AppearanceView : UserControl
{
    public AppearanceView()
    {
        // Creates the controls declared in the paired AXAML file.
        InitializeComponent();
    }
}
