/*
 * Loads the page's markup and answers taps on the website text and donation card by handing a
 * fixed address to Shell.Launch.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Jalvotia.Search;

namespace Jalvotia.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        // Builds the controls from markup, whose Tapped attributes connect to the two handlers
        // below.
        InitializeComponent();
    }

    private void OnWebsiteTap(object? sender, Avalonia.Input.TappedEventArgs e) =>
        Shell.Launch("https://search-app.example");

    private void OnDonateTap(object? sender, Avalonia.Input.TappedEventArgs e) =>
        Shell.Launch("https://pay.cloudtips.ru/p/DONATION_ID");
}
