/*
 * Defines onboarding chat items: a message whose Create splits one known shortcut token out of its
 * text for separate display, and a choice pairing a title with a step.
 */
using System.Text.RegularExpressions;
using Avalonia.Media;

namespace Jalvotia.ViewModels;

public sealed class OnboardingMessage
{
    public required string Text { get; init; }
    public bool IsUser { get; init; }
    public bool IsFeature { get; init; }
    public string? Glyph { get; init; }
    public string? Shortcut { get; init; }
    public string DisplayText { get; init; } = "";
    public bool HasShortcut => !string.IsNullOrWhiteSpace(Shortcut);
    public static OnboardingMessage Create(
        string text,
        bool isUser = false,
        bool isFeature = false,
        string? glyph = null)
    {
        // Only the first match is taken; e.g. "Press Alt + Space to open" gives Shortcut "Alt +
        // Space" and DisplayText "Press to open" once the double space left by removal is
        // collapsed and the ends trimmed.
        var shortcut = Regex.Match(
            text,
            "(Alt \\+ Space|Ctrl \\+ Shift \\+ V|→)");
        return new OnboardingMessage
        {
            Text = text,
            IsUser = isUser,
            IsFeature = isFeature,
            Glyph = glyph,
            DisplayText = shortcut.Success
                ? text.Remove(shortcut.Index, shortcut.Length).Replace("  ", " ").Trim()
                : text,
            Shortcut = shortcut.Success ? shortcut.Value : null
        };
    }

    /// <summary>
    /// Parsed anew on each read; a missing or unparsable path yields null instead of an exception.
    /// </summary>
    public Geometry? GlyphGeometry
    {
        get
        {
            if (Glyph is null)
                return null;
            try
            {
                return Geometry.Parse(Glyph);
            }
            catch
            {
                return null;
            }
        }
    }
}

public sealed class OnboardingChoice
{
    public required string Title { get; init; }
    public required int Step { get; init; }
}
