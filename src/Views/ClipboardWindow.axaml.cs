/*
 * Code-behind for the clipboard pop-up, turning keys and clicks into actions on a
 * ClipboardViewModel and the shared ClipboardStore. PrepareForOpen must run before each showing,
 * because it captures the paste target, clears the filter, reloads the entries and defers focusing
 * the search box. Pasting hides the window and marks the entry pasted, while copying marks it
 * used.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Views;

public partial class ClipboardWindow : Window
{
    private readonly ClipboardViewModel _viewModel;
    /// <summary>
    /// Snapshot of ClipboardPaster.Remembered taken in PrepareForOpen; every paste from this window
    /// goes to this handle.
    /// </summary>
    private nint _target;

    public ClipboardWindow()
    {
        InitializeComponent();

        _viewModel = new ClipboardViewModel();
        DataContext = _viewModel;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        // Tunnel routing lets the window see these keys before QueryBox handles them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    public void PrepareForOpen()
    {
        _target = ClipboardPaster.Remembered;
        _viewModel.Query = "";
        _viewModel.Reload();
        // Deferred at Input priority so focus is set after the current dispatcher work; FocusQuery
        // skips it if the window was hidden meanwhile.
        Dispatcher.UIThread.Post(FocusQuery, DispatcherPriority.Input);
    }

    private void FocusQuery()
    {
        if (!IsVisible) return;
        QueryBox.Focus();
        QueryBox.CaretIndex = QueryBox.Text?.Length ?? 0;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Hide();
                e.Handled = true;
                break;
            case Key.Enter:
                ActivateSelected(e.KeyModifiers.HasFlag(KeyModifiers.Control));
                e.Handled = true;
                break;
            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Down:
                MoveSelection(1);
                e.Handled = true;
                break;
            // Plain Delete is not handled here, so it still edits the query text.
            case Key.Delete when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                _viewModel.Delete(_viewModel.Selected);
                e.Handled = true;
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        _viewModel.MoveSelection(delta);
        if (_viewModel.Selected is { } e)
            HistoryList.ScrollIntoView(e);
    }

    // Enter — вставить в окно, где сидел фокус; Ctrl+Enter — только копия.
    private void ActivateSelected(bool copyOnly)
    {
        var e = _viewModel.Selected;
        if (e == null) return;
        Hide();
        if (copyOnly)
        {
            ClipboardStore.Instance.MarkUsed(e);
            ClipboardPaster.CopyOnly(e.Text);
        }
        else
        {
            ClipboardStore.Instance.MarkPasted(e);
            ClipboardPaster.Paste(e.Text, _target);
        }
    }

    private void OnItemPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Ctrl/Shift-клик — копия, обычный клик — вставить (как Enter).
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // Releases on a row's delete button are left to OnDeleteClick, so deleting an entry never
        // pastes it.
        if (e.Source is not Visual v || v.FindAncestorOfType<Button>(true) is not null) return;
        // Releases outside any row find no entry and do nothing.
        if (v.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not ClipboardEntry entry) return;

        e.Handled = true;
        _viewModel.Selected = entry;
        // Shift also means copy-only here, unlike the keyboard path where only Ctrl+Enter copies.
        var copyOnly = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        Hide();
        if (copyOnly)
        {
            ClipboardStore.Instance.MarkUsed(entry);
            ClipboardPaster.CopyOnly(entry.Text);
        }
        else
        {
            ClipboardStore.Instance.MarkPasted(entry);
            ClipboardPaster.Paste(entry.Text, _target);
        }
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        // Tag holds the row's own entry, so the clicked row is deleted even when another row is
        // selected.
        if (sender is Button { Tag: ClipboardEntry entry })
        {
            _viewModel.Delete(entry);
            e.Handled = true;
        }
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        ClipboardStore.Instance.Clear();
        _viewModel.Reload();
    }

    private void OnHeaderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Left button only; the window has no system decorations, so the header is its drag
        // handle.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Hide();
}
