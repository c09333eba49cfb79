/*
 * Holds one entry of the left navigation panel: its title, subtitle, icon and the page view model
 * shown in the content area.
 */
using Avalonia.Media;

namespace Jalvotia.ViewModels;

/// <summary>Пункт раздела в левой навигационной панели.</summary>
public sealed class NavItem
{
    public NavItem(string title, string subtitle, string glyph, ViewModelBase page)
    {
        Title = title;
        Subtitle = subtitle;
        // The glyph string is parsed once, here, into path geometry, so every entry keeps a ready
        // icon.
        Icon = Geometry.Parse(glyph);
        Page = page;
    }

    public string Title { get; }
    public string Subtitle { get; }

    /// <summary>Иконка раздела — векторная <see cref="Geometry"/>.</summary>
    public Geometry Icon { get; }

    /// <summary>Раздел, который показывается в области контента.</summary>
    public ViewModelBase Page { get; }
}
