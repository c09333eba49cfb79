/*
 * Tests for the shared clipboard history store: adding and refusing repeats, the size limit,
 * filtering and deleting through the history view model, and the pasted mark. Each test starts
 * with Clear because the store is a singleton.
 */
using Avalonia.Headless.XUnit;
using Jalvotia.Services;
using Jalvotia.ViewModels;

namespace Jalvotia.Tests;

public class ClipboardTests
{
    static ClipboardStore Store => ClipboardStore.Instance;

    [AvaloniaFact]
    public void CopiedTextIsKeptNewestFirstOnceAndSurvivesARestart()
    {
        Store.Clear();
        Assert.NotNull(Store.Add("первый"));
        Assert.NotNull(Store.Add("второй"));
        // A repeat of the newest text and text made only of whitespace are both refused with null.
        Assert.Null(Store.Add("второй"));
        Assert.Null(Store.Add("   "));
        // An older text is accepted again. The final order shows it moves to the front without
        // leaving a second copy.
        Assert.NotNull(Store.Add("первый"));

        // Load re-reads the saved history, so the check below sees only what survives a restart.
        Store.Load();

        Assert.Equal(["первый", "второй"], Store.Search("", 10).Select(e => e.Text));
    }

    [AvaloniaFact]
    public void HistoryKeepsOnlyTheLimit()
    {
        Store.Clear();
        Store.Limit = 2;
        try
        {
            foreach (var text in new[] { "a1", "a2", "a3" }) Store.Add(text);
            Assert.Equal(["a3", "a2"], Store.Search("", 10).Select(e => e.Text));
        }
        finally
        {
            // Puts the shared store's limit back so later tests are not capped at two entries.
            Store.Limit = 200;
        }
    }

    [AvaloniaFact]
    public void HistoryWindowFiltersDeletesAndClears()
    {
        Store.Clear();
        Store.Add("кошка");
        Store.Add("собака");
        var history = new ClipboardViewModel { Query = "кош" };
        Assert.Equal("кошка", Assert.Single(history.Items).Text);

        history.Delete(history.Selected);
        Assert.True(history.ShowEmpty);

        Store.Clear();
        history.Query = "";
        Assert.Empty(history.Items);
    }

    [AvaloniaFact]
    public void PastingAnEntryStopsOfferingItAsTheLatestCopy()
    {
        Store.Clear();
        var entry = Store.Add("вставить меня")!;
        Store.Add("последний");
        Store.MarkPasted(Store.Search("последний", 1)[0]);

        // Assert.Same expects the very object that Add returned, not an equal copy.
        Assert.Same(entry, Store.LatestUnpasted());
    }
}
