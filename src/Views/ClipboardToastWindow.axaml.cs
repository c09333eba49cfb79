/*
 * A small note in the bottom-right corner that a copied text went into the history. It shows
 * without taking the focus and hides itself after a few seconds; a new copy restarts the time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Jalvotia.Services;

namespace Jalvotia.Views;

public partial class ClipboardToastWindow : Window
{
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };

    public ClipboardToastWindow()
    {
        InitializeComponent();
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); Hide(); };
    }

    public void ShowEntry(ClipboardEntry entry)
    {
        EntryText.Text = entry.Headline;
        Show();
        if ((Screens.Primary ?? Screens.All.FirstOrDefault()) is { } screen)
        {
            var area = screen.WorkingArea;
            var size = PixelSize.FromSize(DesiredSize, screen.Scaling);
            Position = new PixelPoint(area.Right - size.Width - 16, area.Bottom - size.Height - 16);
        }
        _hideTimer.Stop();
        _hideTimer.Start();
    }
}
