/*
 * Supplies clipboard-history results to the palette. Search returns a command that opens the
 * history window and, for queries of two or more characters, up to four matching stored entries.
 * CreateLatest offers the most recent unpasted entry on its own. Activating an entry marks it
 * pasted in ClipboardStore, then pastes its text.
 */
using Jalvotia.Services;

namespace Jalvotia.Search;

// История скопированного текста в палитре: команда открытия истории и поиск по сохранённым записям.
public sealed class ClipboardProvider
{
    private const string CommandTitle = "Буфер обмена";
    private const string CommandKeywords = "буфер clipboard история скопированное вставить вставка";
    private const string ClipboardGlyph =
        "M19,20H5V4H7V7H17V4H19M12,4A1,1 0 0,1 13,5A1,1 0 0,1 12,6A1,1 0 0,1 11,5A1,1 0 0,1 12,4M19,2H14.82C14.4,0.84 13.3,0 12,0C10.7,0 9.6,0.84 9.18,2H5A2,2 0 0,0 3,4V20A2,2 0 0,0 5,22H19A2,2 0 0,0 21,20V4A2,2 0 0,0 19,2Z";

    public IEnumerable<SearchResult> Search(string query, int limit)
    {
        var results = new List<SearchResult>(5);
        int commandScore = Fuzzy.MatchTitle(CommandTitle, query);
        // A keyword hit loses 90 points, so it ranks below a title hit and is kept only when its
        // score exceeds 90. Any positive score is then raised by 60.
        if (commandScore == 0) commandScore = Fuzzy.MatchKeywords(CommandKeywords, query) - 90;
        if (commandScore > 0) results.Add(CreateCommand(commandScore + 60));

        // Queries with fewer than two non-space characters show only the command.
        if (query.Trim().Length < 2) return results;

        var entries = ClipboardStore.Instance.Search(query, Math.Min(limit, 4));
        for (int i = 0; i < entries.Count; i++)
        {
            // entry is a fresh local on each pass, so each Activate closure pastes its own entry.
            var entry = entries[i];
            // Scores fall by 12 from 620, which keeps the store's order: 620, 608, 596, 584.
            results.Add(new SearchResult
            {
                Title = entry.Headline,
                Subtitle = "Буфер обмена · " + entry.Meta,
                Category = "Буфер",
                Glyph = ClipboardGlyph,
                Score = 620 - i * 12,
                Key = entry.Key,
                Kind = "clipboard",
                CopyText = entry.Text,
                Activate = () => Paste(entry)
            });
        }

        return results;
    }

    public static SearchResult? CreateLatest()
    {
        var entry = ClipboardStore.Instance.LatestUnpasted();
        if (entry is null) return null;
        // Запись предлагается, только если её текст всё ещё лежит в буфере обмена.
        if (!ClipboardNative.TryReadText(out var current) || !string.Equals(current, entry.Text, StringComparison.Ordinal)) return null;

        return new SearchResult
        {
            Title = entry.Headline,
            Subtitle = "Буфер обмена · последняя копия",
            Category = "Буфер",
            Glyph = ClipboardGlyph,
            Score = 1300,
            Key = entry.Key,
            Kind = "clipboard",
            CopyText = entry.Text,
            Activate = () => Paste(entry)
        };
    }

    /// <summary>
    /// The subtitle reads the clipboard hotkey from settings when the result is built, not when it
    /// is shown.
    /// </summary>
    public static SearchResult CreateCommand(int score = 900) => new()
    {
        Title = CommandTitle,
        Subtitle = "История скопированного текста · "
            + SettingsService.Instance.Current.ClipboardHotkey,
        Category = "Спот",
        Glyph = ClipboardGlyph,
        Score = score,
        Key = "command:Буфер обмена",
        Kind = "clipboard",
        Activate = App.ShowClipboard
    };

    private static void Paste(ClipboardEntry entry)
    {
        ClipboardStore.Instance.MarkPasted(entry);
        ClipboardPaster.Paste(entry.Text, ClipboardPaster.Remembered);
    }
}
