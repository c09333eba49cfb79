/*
 * Code-behind of the general settings page; everything on it is bound to GeneralViewModel.
 */
using Avalonia.Controls;

namespace Jalvotia.Views;

public partial class GeneralView : UserControl
{
    public GeneralView()
    {
        InitializeComponent();
    }
}
