/*
 * Tests the settings pages: values set on the page view models reach the saved settings, and the
 * settings window shows a matching view for each page.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalvotia.Services;
using Jalvotia.ViewModels;
using Jalvotia.Views;

namespace Jalvotia.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public void PageChangesAreSavedAndStillThereAfterLoading()
    {
        // Only the property setters run here and the view models are discarded, so the setters
        // themselves must save.
        new GeneralViewModel { MaxResults = 30 };
        new SearchSettingsViewModel { SearchApps = false };
        new AppearanceViewModel { FollowSystem = false, IsDark = true };
        var folder = Directory.CreateTempSubdirectory("jalvotia-root").FullName;
        new FilesViewModel().AddRoot(folder);

        // Re-reading from disk proves the values were written to the file, not just held in
        // memory.
        SettingsService.Instance.Load();

        var settings = SettingsService.Instance.Current;
        Assert.Equal(30, settings.MaxResults);
        Assert.False(settings.SearchApps);
        Assert.True(settings.IsDark);
        Assert.False(settings.FollowSystemTheme);
        Assert.Contains(folder, settings.FileRoots);
    }

    [AvaloniaFact]
    public void SettingsWindowShowsEachPageThroughItsView()
    {
        var model = new SettingsWindowViewModel();
        var window = new SettingsWindow { DataContext = model };
        window.Show();

        foreach (var page in model.Pages)
        {
            model.SelectedPage = page;
            // Laying out the window builds the newly selected page's view before the visual tree
            // is searched.
            window.UpdateLayout();
            // Maps a page view model to its view by name, for example SearchSettingsViewModel to
            // SearchSettingsView.
            var expected = page.Page.GetType().Name.Replace("ViewModel", "View");
            Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == expected && ((Control)v).DataContext == page.Page);
        }
        window.Close();
    }
}
