/*
 * One row of the search palette, as the providers build it, and the actions the palette's actions
 * panel offers on it. Glyph is vector path data, parsed once into GlyphGeometry for display; a row
 * shows its Icon when it has one and the glyph otherwise.
 */
using Avalonia.Media;

namespace Jalvotia.Search;

public sealed class SearchResult
{
    Geometry? _glyphGeometry;

    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Category { get; init; } = "";
    public IImage? Icon { get; init; }
    public string? Glyph { get; init; }
    /// <summary>The provider's score; SearchEngine adds the usage boost.</summary>
    public int Score { get; set; }
    /// <summary>The usage key; empty for results that are not counted.</summary>
    public string Key { get; init; } = "";
    public string Kind { get; init; } = "";
    public string? TargetPath { get; init; }
    public string? IconPath { get; init; }
    public string? CopyText { get; init; }
    public Action? Activate { get; init; }
    public Action? Reveal { get; init; }

    public Geometry? GlyphGeometry => Glyph is null ? null : _glyphGeometry ??= Geometry.Parse(Glyph);
    public bool HasIcon => Icon is not null;
    public bool HasGlyph => Icon is null && Glyph is not null;
    public bool HasSubtitle => Subtitle.Length > 0;
}

public sealed class SearchAction
{
    public required string Title { get; init; }
    public Geometry? Glyph { get; init; }
    public Action? Execute { get; init; }
    public bool HasGlyph => Glyph is not null;
}

public static class SearchActions
{
    static readonly Geometry OpenGlyph = Geometry.Parse("M14,3V5H17.59L7.76,14.83L9.17,16.24L19,6.41V10H21V3M19,19H5V5H12V3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V12H19V19Z");
    static readonly Geometry FolderGlyph = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8A2,2 0 0,0 20,6H12L10,4Z");
    static readonly Geometry CopyGlyph = Geometry.Parse("M19,21H8V7H19M19,5H8A2,2 0 0,0 6,7V21A2,2 0 0,0 8,23H19A2,2 0 0,0 21,21V7A2,2 0 0,0 19,5M16,1H4A2,2 0 0,0 2,3V17H4V3H16V1Z");

    /// <summary>Open, show in folder, and the copies that the result has text for.</summary>
    public static IEnumerable<SearchAction> Build(SearchResult result)
    {
        if (result.Activate is not null)
            yield return new SearchAction { Title = "Открыть", Glyph = OpenGlyph, Execute = result.Activate };
        if (result.Reveal is not null)
            yield return new SearchAction { Title = "Показать в папке", Glyph = FolderGlyph, Execute = result.Reveal };
        if (result.CopyText is { } text)
            yield return new SearchAction { Title = "Копировать", Glyph = CopyGlyph, Execute = () => App.CopyText(text) };
        if (result.TargetPath is { } path)
            yield return new SearchAction { Title = "Копировать путь", Glyph = CopyGlyph, Execute = () => App.CopyText(path) };
        yield return new SearchAction { Title = "Копировать название", Glyph = CopyGlyph, Execute = () => App.CopyText(result.Title) };
    }
}
