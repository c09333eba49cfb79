/*
 * Code-behind for the saved-logins screen; its constructor loads the paired markup.
 */
using Avalonia.Controls;

namespace Jalvotia.Views;

/// <summary>
/// Хранилище паролей.
/// </summary>
public partial class CredentialsView : UserControl
{
    public CredentialsView()
    {
        // Without this call the view shows no controls.
        InitializeComponent();
    }
}
