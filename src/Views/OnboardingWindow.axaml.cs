/*
 * Code-behind that routes the onboarding window's button clicks to its view model and hands
 * completion back to the caller through the callback given at construction. Choice buttons pass
 * their bound choice to the view model, then scroll the chat to its end.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Jalvotia.ViewModels;

namespace Jalvotia.Views;

public partial class OnboardingWindow : Window
{
    private readonly OnboardingViewModel _viewModel;
    private System.Action? _onFinished;

    /// <summary>
    /// Passes a no-op callback, so completing the tour invokes nothing.
    /// </summary>
    public OnboardingWindow() : this(() => { }) {}

    public OnboardingWindow(System.Action onFinished)
    {
        InitializeComponent();
        _onFinished = onFinished;
        _viewModel = new OnboardingViewModel(Complete);
        DataContext = _viewModel;
    }

    void Complete() => _onFinished?.Invoke();

    void OnStart(object? sender, RoutedEventArgs e) => _viewModel.Start();

    void OnChoice(object? sender, RoutedEventArgs e)
    {
        // Choice buttons carry their OnboardingChoice as DataContext; any other sender is ignored.
        if ((sender as Button)?.DataContext is OnboardingChoice choice)
        {
            _viewModel.Choose(choice);
            // Queued to run after this handler returns, so the scroll happens after the messages
            // added by Choose reach the UI.
            Dispatcher.UIThread.Post(() => ChatScroll.ScrollToEnd());
        }
    }

    void OnFinish(object? sender, RoutedEventArgs e) => _viewModel.Finish();

    void OnSkip(object? sender, RoutedEventArgs e) => _viewModel.Skip();
}
