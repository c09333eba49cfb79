/*
 * Drives a compose window that either edits the given ReminderEntry or creates a new one from
 * optional starting text. The due moment is split across the date picker and the time picker:
 * SetDue writes both, while UpdatePreview and OnSaveClick each rebuild it the same way, using
 * today and midnight when a picker is empty. Saving rejects blank text and times not in the
 * future, writes through ReminderStore.Instance, raises Saved and closes.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Jalvotia.Services;

namespace Jalvotia.Views;

/// <summary>
/// The reminder composer. The due date is two separate Avalonia controls — a
/// <see cref="CalendarDatePicker"/> and a <see cref="TimePicker"/>.
/// </summary>
public partial class ReminderDialog : Window
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Selects edit mode: on save this entry is changed in place instead of a new one being added.
    /// </summary>
    private readonly ReminderEntry _existing;   // non-null when editing

    /// <summary>Invoked after the reminder has been saved, with the saved entry.</summary>
    public event Action<ReminderEntry> Saved;

    /// <summary>
    /// Opens with empty text and the default due time.
    /// </summary>
    public ReminderDialog() : this(null, null) { }

    public ReminderDialog(string text, ReminderEntry existing)
    {
        InitializeComponent();
        _existing = existing;
        // The window background is transparent, so the card's margin and drop shadow show around
        // it.
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        // Tunnel routing lets the window see Escape before the focused multi-line TextBox handles
        // it.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        if (existing is not null)
        {
            TitleText.Text = "Изменить напоминание";
            TextView.Text = existing.Text;
            // DueAt is held in UTC; the pickers work in local time, and saving converts back.
            SetDue(existing.DueAt.ToLocalTime());
        }
        else
        {
            TextView.Text = text ?? "";
            SetDue(DefaultDue());
        }
        UpdatePreview();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        TextView.Focus();
        // Puts the caret after any prefilled text so typing continues it.
        TextView.CaretIndex = TextView.Text?.Length ?? 0;
    }

    private static DateTime DefaultDue()
    {
        // An hour from now, rounded up to the next five minutes.
        var due = DateTime.Now.AddHours(1);
        // Seconds are dropped. For example, 14:52 becomes 15:52, floors to 15:50, then adds 5 to
        // give 16:00; an exact 15:50 still moves on to 15:55.
        var rounded = new DateTime(due.Year, due.Month, due.Day, due.Hour,
            due.Minute - (due.Minute % 5), 0);
        return rounded.AddMinutes(5);
    }

    /// <summary>Splits a local moment into the date picker and the time picker.</summary>
    private void SetDue(DateTime due)
    {
        DatePicker.SelectedDate = due.Date;
        TimePicker.SelectedTime = due.TimeOfDay;
    }

    // ------------------------------------------------------------------
    // Live preview
    // ------------------------------------------------------------------

    private void OnDateChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
    private void OnTimeChanged(object sender, TimePickerSelectedValueChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Must match the assembly in OnSaveClick so the preview shows the time that will be saved.
        var day = (DatePicker.SelectedDate ?? DateTime.Today).Date;
        var time = TimePicker.SelectedTime ?? TimeSpan.Zero;
        var due = day.Add(time);

        // Dates beyond tomorrow use the fixed ru-RU culture, whatever the system culture is.
        var dayWord = due.Date == DateTime.Today ? "сегодня"
            : due.Date == DateTime.Today.AddDays(1) ? "завтра"
            : due.ToString("dddd, d MMMM", Russian);
        PreviewText.Text = $"Сработает: {dayWord}, {due:HH:mm}";
    }

    // ------------------------------------------------------------------
    // Quick choices
    // ------------------------------------------------------------------

    private void OnFifteenMinutesClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetDue(DateTime.Now.AddMinutes(15));

    private void OnHourClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetDue(DateTime.Now.AddHours(1));

    private void OnTomorrowClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetDue(DateTime.Today.AddDays(1).AddHours(9));

    // ------------------------------------------------------------------
    // Save / cancel
    // ------------------------------------------------------------------

    private void OnSaveClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Whitespace-only text counts as empty, and the trimmed text is what gets stored.
        var text = TextView.Text?.Trim() ?? "";
        if (text.Length == 0)
        {
            ShowError("Введите текст напоминания.");
            return;
        }

        var day = (DatePicker.SelectedDate ?? DateTime.Today).Date;
        var time = TimePicker.SelectedTime ?? TimeSpan.Zero;
        var due = day.Add(time);

        // Compared with local now, so a due time equal to the current moment is also rejected.
        if (due <= DateTime.Now)
        {
            ShowError("Это время уже прошло — выберите более позднее.");
            return;
        }

        if (_existing is not null)
        {
            _existing.Text = text;
            // Converted back to UTC. Dismissed is cleared so the edited entry is not left marked
            // dismissed.
            _existing.DueAt = due.ToUniversalTime();
            _existing.Dismissed = false;
            ReminderStore.Instance.Update(_existing);
            Saved?.Invoke(_existing);
        }
        else
        {
            // Passes the local due time as is, unlike the edit path, which converts to UTC itself.
            var created = ReminderStore.Instance.Add(text, due);
            Saved?.Invoke(created);
        }

        // Reached only on success; the error paths return and leave the dialog open.
        Close();
    }

    private void ShowError(string message)
    {
        // Once shown, the message stays visible; a later error only replaces its text.
        StatusText.Text = message;
        StatusText.IsVisible = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        Close();
        // Marked handled so the key stops here and does not reach the focused control.
        e.Handled = true;
    }

    private void OnTitleBarPressed(object sender, PointerPressedEventArgs e)
    {
        // The window has no system decorations, so dragging the title row with the left button
        // moves it.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnCancelClick(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
