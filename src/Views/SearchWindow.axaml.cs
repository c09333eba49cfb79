/*
 * Code-behind for a borderless popup that creates a SearchViewModel, binds it, and turns key and
 * pointer input into calls on it, hiding the window after an item or action runs. Before each
 * show, PrepareForOpen clears the view model and places the window centred on the screen under the
 * pointer; if the window has not been shown yet, that placement waits for OnOpened. Losing focus
 * starts a short timer, and the window hides only if it is still inactive when the timer fires. A
 * change to the view model's WindowWidth re-centres the window horizontally on its current screen.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalvotia.Search;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Views;

public partial class SearchWindow : Window
{
    /// <summary>
    /// Focus-loss debounce: a 140 ms single-shot delay between deactivation and hiding.
    /// </summary>
    private readonly DispatcherTimer _hideTimer;
    private readonly SearchViewModel _viewModel;
    /// <summary>
    /// Set when PrepareForOpen runs before the window has a visual root, and cleared once OnOpened
    /// has positioned the window.
    /// </summary>
    private bool _positionOnOpen = true;

    public SearchWindow()
    {
        InitializeComponent();
        _viewModel = new SearchViewModel();
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.ActionCompleted += Hide;
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        _viewModel.SearchCompleted += () => ResultsList.ScrollIntoView(_viewModel.Selected);
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        // The timer stops itself so it fires once per deactivation. IsActive is checked again so
        // reactivation within 140 ms keeps the window open, and the setting is read again when the
        // timer fires.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            if (!IsActive && SettingsService.Instance.Current.HideOnFocusLoss)
            {
                Hide();
            }
        };
        Deactivated += OnDeactivated;
        // Tunnel routing lets the window see keys before the focused TextBox, so handled keys such
        // as arrows, Enter and Tab never reach the query box.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    public void PrepareForOpen()
    {
        // Called before focus moves into this window, since FocusQuery is only posted below.
        ClipboardPaster.RememberForeground();
        _viewModel.Clear();
        if (VisualRoot is null)
        {
            _positionOnOpen = true;
        }
        else
        {
            PositionAtCursor();
        }

        // Posted at Input priority rather than called directly, so focus is set after the current
        // dispatcher work; FocusQuery returns early if the window is not visible by then.
        Dispatcher.UIThread.Post(FocusQuery, DispatcherPriority.Input);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (_positionOnOpen)
        {
            PositionAtCursor();
            _positionOnOpen = false;
        }

        // The XAML starts the window at Opacity 0, so it only becomes visible after the first
        // positioning above.
        Opacity = 1;
        Dispatcher.UIThread.Post(FocusQuery, DispatcherPriority.Input);
    }

    private void FocusQuery()
    {
        if (!IsVisible)
        {
            return;
        }

        QueryBox.Focus();
        // Puts the caret after any existing text; null text gives index 0.
        QueryBox.CaretIndex = QueryBox.Text?.Length ?? 0;
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        if (SettingsService.Instance.Current.HideOnFocusLoss)
        {
            // Stop then Start restarts the full interval, so repeated deactivations push the hide
            // back.
            _hideTimer.Stop();
            _hideTimer.Start();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Escape backs out one level per press: closes the actions panel, else clears a
            // non-empty query, else hides.
            case Key.Escape:
                if (_viewModel.HasActions)
                {
                    _viewModel.CloseActions();
                }
                else if (_viewModel.Query.Length > 0)
                {
                    _viewModel.Clear();
                }
                else
                {
                    Hide();
                }

                e.Handled = true;
                break;
            case Key.Enter:
                if (_viewModel.HasActions)
                {
                    _viewModel.RunSelectedAction();
                    Hide();
                }
                else
                {
                    // Ctrl+Enter passes reveal = true; with nothing selected, nothing runs and the
                    // window stays open.
                    ActivateSelected(e.KeyModifiers.HasFlag(KeyModifiers.Control));
                }

                e.Handled = true;
                break;
            case Key.Tab:
                if (!_viewModel.HasActions)
                {
                    // While the actions panel is open, Tab does nothing but is still marked
                    // handled, so it does not reach the focused control.
                    MoveSelection(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
                }

                e.Handled = true;
                break;
            // Left and Right are always handled, so they never move the caret in the query box.
            case Key.Right:
                if (!_viewModel.HasActions)
                {
                    _viewModel.OpenActions();
                }

                e.Handled = true;
                break;
            case Key.Left:
                if (_viewModel.HasActions)
                {
                    _viewModel.CloseActions();
                }

                e.Handled = true;
                break;
            case Key.Up:
                if (_viewModel.HasActions)
                {
                    _viewModel.MoveAction(-1);
                }
                else
                {
                    MoveSelection(-1);
                }

                e.Handled = true;
                break;
            case Key.Down:
                if (_viewModel.HasActions)
                {
                    _viewModel.MoveAction(1);
                }
                else
                {
                    MoveSelection(1);
                }

                e.Handled = true;
                break;
            // Page keys step 5 results in the list, but only 1 item in the actions panel.
            case Key.PageUp:
                if (_viewModel.HasActions)
                {
                    _viewModel.MoveAction(-1);
                }
                else
                {
                    MoveSelection(-5);
                }

                e.Handled = true;
                break;
            case Key.PageDown:
                if (_viewModel.HasActions)
                {
                    _viewModel.MoveAction(1);
                }
                else
                {
                    MoveSelection(5);
                }

                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The view model moves the selection, then the list scrolls to the new item; with no
    /// selection, nothing scrolls.
    /// </summary>
    private void MoveSelection(int delta)
    {
        _viewModel.MoveSelection(delta);
        var result = _viewModel.Selected;
        if (result is not null)
        {
            ResultsList.ScrollIntoView(result);
        }
    }

    private void ActivateSelected(bool reveal)
    {
        if (_viewModel.Selected is null)
        {
            return;
        }

        _viewModel.ActivateSelected(reveal);
        Hide();
    }

    /// <summary>
    /// Left-button release on an action row: the hit element, or its nearest ListBoxItem ancestor,
    /// must carry a SearchAction. The action is selected at once, while running it and hiding are
    /// posted at Background priority, so they happen after this event returns.
    /// </summary>
    private void OnActionsPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        if (e.Source is not Visual visual || visual.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not SearchAction action)
        {
            return;
        }

        _viewModel.SelectedAction = action;
        e.Handled = true;
        Dispatcher.UIThread.Post(() =>
        {
            _viewModel.RunSelectedAction();
            Hide();
        }, DispatcherPriority.Background);
    }

    private void OnResultsPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        if (e.Source is not Visual visual || visual.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not SearchResult result)
        {
            return;
        }

        _viewModel.Selected = result;
        e.Handled = true;
        Dispatcher.UIThread.Post(() =>
        {
            // A click always activates with reveal = false; only Ctrl+Enter reveals.
            _viewModel.Activate(result, false);
            Hide();
        }, DispatcherPriority.Background);
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SearchViewModel.WindowWidth))
        {
            return;
        }

        // Only WindowWidth changes matter. Recenter is posted so that it runs after this
        // notification returns.
        Dispatcher.UIThread.Post(Recenter, DispatcherPriority.Background);
    }

    private void Recenter()
    {
        try
        {
            // Keeps the current Y and recomputes only X, using the screen under the window's
            // position or, failing that, the primary screen.
            var screen = Screens.ScreenFromPoint(Position) ?? Screens.Primary;
            if (screen is null)
            {
                return;
            }

            // Converts the width from DIPs to pixels. For example, Width 880 at scaling 1.25 gives
            // 1100 px, and on a working area 1920 px wide starting at X 0, x = (1920 − 1100) / 2 =
            // 410. Max(0, …) pins a too-wide window to the left edge. Any exception leaves the
            // position unchanged.
            var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            var width = (int)Math.Round((double.IsNaN(Width) ? 880 : Width) * scale);
            var work = screen.WorkingArea;
            var x = work.X + Math.Max(0, (work.Width - width) / 2);
            Position = new PixelPoint(x, Position.Y);
        }
        catch
        {
        }
    }

    private void PositionAtCursor()
    {
        try
        {
            var cursor = GetCursorPosition();
            var screen = Screens.ScreenFromPoint(cursor) ?? Screens.Primary;
            if (screen is null)
            {
                return;
            }

            var work = screen.WorkingArea;
            var scale = screen.Scaling <= 0 ? 1 : screen.Scaling;
            // Unset (NaN) Width falls back to 812 here, against 880 in Recenter.
            var width = (int)Math.Round((double.IsNaN(Width) ? 812 : Width) * scale);
            var x = work.X + Math.Max(0, (work.Width - width) / 2);
            // Top edge sits 18% down the working area; a height of 1040 gives 187.2, which rounds
            // to 187.
            var y = work.Y + (int)Math.Round(work.Height * 0.18);
            Position = new PixelPoint(x, y);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads the pointer through Win32; on failure or off Windows it returns (0, 0), so the screen
    /// containing the origin, or the primary screen, is used.
    /// </summary>
    private static PixelPoint GetCursorPosition()
    {
        return OperatingSystem.IsWindows() && GetCursorPos(out var point) ? new PixelPoint(point.X, point.Y) : new PixelPoint(0, 0);
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    /// <summary>
    /// Two sequential ints, matching the Win32 POINT layout that GetCursorPos fills.
    /// </summary>
    private struct Point
    {
        public int X;
        public int Y;
    }
}
