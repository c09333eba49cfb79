/*
 * Shows one due reminder. "Готово" dismisses it in the store, hides the window and raises Handled,
 * on which App shows the next reminder waiting in its queue.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalvotia.Services;

namespace Jalvotia.Views;

public partial class ReminderAlertWindow : Window
{
    private ReminderEntry? _reminder;

    public event EventHandler? Handled;

    public ReminderAlertWindow()
    {
        InitializeComponent();
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
    }

    public void ShowReminder(ReminderEntry reminder)
    {
        _reminder = reminder;
        ReminderText.Text = reminder.Text;
        DueText.Text = reminder.DueText;
        Show();
        Activate();
    }

    private void OnDoneClick(object? sender, RoutedEventArgs e)
    {
        if (_reminder is not null) ReminderStore.Instance.Dismiss(_reminder);
        Hide();
        Handled?.Invoke(this, EventArgs.Empty);
    }
}
