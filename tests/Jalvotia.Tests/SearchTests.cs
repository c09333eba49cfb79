/*
 * Tests the palette search across its sources: calculator, indexed files, system commands, web,
 * notes and reminders. Also covers the per-source settings flags, usage ranking, fuzzy title
 * scores and hotkey parsing. Settings, stores and the file index are singletons shared by every
 * test.
 */
using Avalonia.Headless.XUnit;
using Jalvotia.Search;
using Jalvotia.Services;

namespace Jalvotia.Tests;

public class SearchTests
{
    static AppSettings Settings => SettingsService.Instance.Current;

    /// <summary>
    /// Creates a new temporary root holding the given files and rebuilds the file index over that
    /// root alone. It then polls IsIndexing every 25 ms, at most 200 times, which gives indexing
    /// about five seconds to finish.
    /// </summary>
    static string IndexFolder(params string[] names)
    {
        var root = Directory.CreateTempSubdirectory("jalvotia-root").FullName;
        foreach (var name in names) File.WriteAllText(Path.Combine(root, name), "x");
        FileIndex.Instance.Rebuild([root]);
        for (int i = 0; i < 200 && FileIndex.Instance.IsIndexing; i++) Thread.Sleep(25);
        return root;
    }

    [AvaloniaFact]
    public void CalculatorShowsTheValueToCopy()
    {
        // Expects multiplication before addition: 3*4 is 12, and adding 2 gives 14.
        var top = SearchEngine.Instance.Search("2+3*4")[0];
        Assert.Equal("14", top.Title);
        Assert.Equal("14", top.CopyText);
    }

    [AvaloniaFact]
    public void FileUnderARootIsFoundByPartOfItsNameWithItsActions()
    {
        Settings.SearchFiles = true;
        var root = IndexFolder("квартальный-отчёт.txt");

        var file = Assert.Single(SearchEngine.Instance.Search("отчёт"), r => r.Kind == "file");
        Assert.Equal(Path.Combine(root, "квартальный-отчёт.txt"), file.TargetPath);
        Assert.NotNull(file.Reveal);
        var actions = SearchActions.Build(file).Select(a => a.Title).ToList();
        Assert.Contains("Открыть", actions);
        Assert.Contains("Показать в папке", actions);
    }

    [AvaloniaFact]
    public void EachSearchFlagDecidesItsSource()
    {
        IndexFolder("флажок.txt");
        Settings.SearchFiles = false;
        Settings.SearchSystemCommands = false;
        Settings.WebSearchEnabled = true;
        Settings.WebSearchEngine = "DuckDuckGo";
        try
        {
            Assert.DoesNotContain(SearchEngine.Instance.Search("флажок"), r => r.Kind == "file");
            Assert.DoesNotContain(SearchEngine.Instance.Search("Перезагрузить"), r => r.Category == "Системная команда");
            // With files and system commands off, the web result comes last and carries the search
            // URL as its copy text.
            var web = SearchEngine.Instance.Search("флажок")[^1];
            Assert.Equal("web", web.Kind);
            Assert.StartsWith("https://duckduckgo.com/?q=", web.CopyText);
        }
        finally
        {
            Settings.SearchFiles = true;
            Settings.SearchSystemCommands = true;
            Settings.WebSearchEnabled = false;
        }
        // Once the flags are restored, the system command comes back, so each search reads the
        // current settings.
        Assert.Contains(SearchEngine.Instance.Search("Перезагрузить"), r => r.Category == "Системная команда");
    }

    [AvaloniaFact]
    public void QueryWithoutAMatchGivesNoResults()
    {
        Settings.WebSearchEnabled = false;
        // Web search is turned off first, because otherwise the query would get a web result, as
        // the previous test shows.
        Assert.Empty(SearchEngine.Instance.Search("zzqqxxyyww"));
    }

    [AvaloniaFact]
    public void UsageLiftsWhatWasOpenedBefore()
    {
        Settings.SearchFiles = true;
        IndexFolder("отпуск-план.txt", "отпуск-фото.txt");
        var results = SearchEngine.Instance.Search("отпуск");
        var last = results.Last(r => r.Kind == "file");

        // Recording one use of the file that ranked last is enough to lift it to first place.
        UsageStore.Instance.Record(last.Key);

        Assert.Equal(last.Key, SearchEngine.Instance.Search("отпуск")[0].Key);
    }

    [AvaloniaFact]
    public void NoteAndReminderAreCreatedAndFoundFromThePalette()
    {
        var create = SearchEngine.Instance.Search("заметка купить хлеб")[0];
        // The top result for a query starting with "заметка" creates a note. Running it stores the
        // rest of the text as the note's title.
        create.Activate!();
        Assert.Contains(SearchEngine.Instance.Search("хлеб"), r => r.Kind == "note" && r.Title == "купить хлеб");

        ReminderStore.Instance.Add("полить цветы", DateTime.Now.AddHours(1));
        Assert.Contains(SearchEngine.Instance.Search("цветы"), r => r.Kind == "reminder");
    }

    [Fact]
    public void FuzzyRanksExactThenPrefixThenWordThenSubstring()
    {
        int exact = Fuzzy.MatchTitle("Заметки", "заметки");
        int prefix = Fuzzy.MatchTitle("Заметки", "зам");
        int word = Fuzzy.MatchTitle("Новая заметка", "зам");
        int inner = Fuzzy.MatchTitle("Перезаметки", "зам");
        // Scores fall from an exact match (case ignored) to a prefix, then a word start, then a
        // substring inside a word. No match scores 0.
        Assert.True(exact > prefix && prefix > word && word > inner && inner > 0);
        Assert.Equal(0, Fuzzy.MatchTitle("Заметки", "xyz"));
    }

    [Fact]
    public void HotkeysParseButAreNotRegisteredOffWindows()
    {
        Assert.True(HotkeyService.TryParse("Ctrl+Shift+V", out var modifiers, out var key));
        // The modifiers come back as 6 and the key as the character code of V. An unknown key name
        // fails to parse.
        Assert.Equal((6u, (uint)'V'), (modifiers, key));
        Assert.False(HotkeyService.TryParse("Ctrl+Nope", out _, out _));
        // Registration is only checked off Windows, where it must fail and leave a reason in
        // LastError.
        if (OperatingSystem.IsWindows()) return;
        Assert.False(HotkeyService.Instance.TryRegister("Alt+Space"));
        Assert.False(string.IsNullOrEmpty(HotkeyService.Instance.LastError));
    }
}
