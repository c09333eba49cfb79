/*
 * Tests the first-run tour: finishing or skipping it is saved in settings. Also tests that a tour
 * message splits out its shortcut.
 */
using Avalonia.Headless.XUnit;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Tests;

public class OnboardingTests
{
    static void StartFresh()
    {
        // Deleting the settings file and reloading gives a first-run state, whatever earlier tests
        // saved.
        if (File.Exists(SettingsService.Instance.FilePath))
            File.Delete(SettingsService.Instance.FilePath);
        SettingsService.Instance.Load();
        Assert.True(SettingsService.Instance.IsFirstRun);
    }

    [AvaloniaFact]
    public void StartTwoChoicesAndFinishRecordTheTourAsDone()
    {
        StartFresh();
        bool handedOver = false;
        var tour = new OnboardingViewModel(() => handedOver = true);

        tour.Start();
        tour.Choose(tour.Choices[0]);
        // Choosing the first option and then the last one is enough to reach the end of the tour.
        tour.Choose(tour.Choices.Last());
        Assert.True(tour.IsFinished);
        // Finish calls the callback given to the constructor, which sets handedOver.
        tour.Finish();

        Assert.True(handedOver);
        SettingsService.Instance.Load();
        Assert.False(SettingsService.Instance.IsFirstRun);
        Assert.True(SettingsService.Instance.Current.OnboardingCompleted);
    }

    [AvaloniaFact]
    public void SkipAlsoRecordsTheTourAsDone()
    {
        StartFresh();
        new OnboardingViewModel(() => { }).Skip();
        SettingsService.Instance.Load();
        Assert.True(SettingsService.Instance.Current.OnboardingCompleted);
    }

    [Fact]
    public void MessageSplitsOutItsShortcut()
    {
        var message = OnboardingMessage.Create("Нажмите Alt + Space в любой программе");
        Assert.Equal("Alt + Space", message.Shortcut);
        // The shortcut is cut out, and the text around it is joined with a single space.
        Assert.Equal("Нажмите в любой программе", message.DisplayText);
    }
}
