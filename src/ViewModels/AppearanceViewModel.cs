/*
 * Backs the appearance tab: a fixed list of eight accent colours, a dark-mode switch and a
 * follow-system switch, all kept in step with the ThemeManager singleton. User edits go out to
 * ThemeManager through the generated property-change hooks. ThemeManager's own IsDark changes come
 * back in through a PropertyChanged subscription. A shared _applying flag marks assignments this
 * class makes itself, so the hooks don't send them back to ThemeManager or set each other off. The
 * chosen accent is tracked both in SelectedAccent and in each option's IsSelected flag.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Jalvotia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalvotia.ViewModels;

public sealed partial class AccentOption : ObservableObject
{
    /// <summary>
    /// Color.Parse throws on text it can't read, so every hex string passed in must be valid. The
    /// brush is built once, at full opacity.
    /// </summary>
    public AccentOption(string name, string hex)
    {
        Name = name;
        Color = Color.Parse(hex);
        Brush = new SolidColorBrush(Color, 1);
    }

    public string Name { get; }
    public Color Color { get; }
    public IBrush Brush { get; }

    /// <summary>
    /// Observable so the swatch list can highlight the chosen option. SelectAccent leaves exactly
    /// one option set.
    /// </summary>
    [ObservableProperty] private bool isSelected;
}

/// <summary>
/// Appearance tab: light or dark theme, follow system or not, and accent colour.
/// </summary>
public partial class AppearanceViewModel : ViewModelBase
{
    /// <summary>
    /// Set while this class writes its own properties from ThemeManager state, so the change hooks
    /// skip calling back into ThemeManager.
    /// </summary>
    private bool _applying;

    public AppearanceViewModel()
    {
        Accents = new List<AccentOption>
        {
            new("Синий",      "#3882F6"),
            new("Фиолетовый", "#885CF6"),
            new("Голубой",    "#0EA5E9"),
            new("Зелёный",    "#12B886"),
            new("Оранжевый",  "#F76B15"),
            new("Красный",    "#E5484D"),
            new("Розовый",    "#E83E8C"),
            new("Графит",     "#64748B"),
        };

        // Set so the IsDark and FollowSystem assignments below don't call SetDark or
        // SetFollowSystem with the values just read from ThemeManager.
        _applying = true;
        IsDark       = ThemeManager.Instance.IsDark;
        FollowSystem = ThemeManager.Instance.FollowSystem;

        var current = ThemeManager.Instance.AccentColor;
        // If the stored accent matches none of the options, the first option is chosen and marked
        // selected. Because _applying is still set, OnSelectedAccentChanged does not reapply it.
        SelectedAccent = Accents.Find(x => x.Color == current) ?? Accents[0];
        foreach (var o in Accents) o.IsSelected = (o == SelectedAccent);

        ThemeManager.Instance.PropertyChanged += OnThemeChanged;
        _applying = false;
    }

    public List<AccentOption> Accents { get; }

    [ObservableProperty] private bool isDark = true;

    [ObservableProperty] private bool followSystem = true;

    [ObservableProperty] private AccentOption selectedAccent = null!;

    private void OnThemeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only IsDark changes are mirrored back into this view model.
        if (e.PropertyName != nameof(ThemeManager.IsDark) || _applying)
            return;
        _applying = true;
        // Assigning while _applying is set updates the view without OnIsDarkChanged turning
        // follow-system off.
        IsDark = ThemeManager.Instance.IsDark;
        _applying = false;
    }

    [RelayCommand]
    private void SelectAccent(AccentOption? accent)
    {
        if (accent is null) return;
        foreach (var o in Accents) o.IsSelected = (o == accent);
        // When the option differs from the current one, this assignment also runs
        // OnSelectedAccentChanged, which applies the colour. The direct call below still runs when
        // the same option is picked again, because that assignment raises no change.
        SelectedAccent = accent;
        ThemeManager.Instance.ApplyAccent(accent.Color);
    }

    partial void OnIsDarkChanged(bool value)
    {
        if (_applying) return;
        // A manual theme choice turns follow-system off first. _applying keeps
        // OnFollowSystemChanged from calling SetFollowSystem(false) itself; SetDark then applies
        // the choice.
        if (FollowSystem)
        {
            _applying = true;
            FollowSystem = false;
            _applying = false;
        }
        ThemeManager.Instance.SetDark(value);
    }

    partial void OnFollowSystemChanged(bool value)
    {
        if (_applying) return;
        // After the mode switch, IsDark is read again because ThemeManager may now report a
        // different theme. _applying keeps OnIsDarkChanged from clearing FollowSystem again.
        ThemeManager.Instance.SetFollowSystem(value);
        _applying = true;
        IsDark = ThemeManager.Instance.IsDark;
        _applying = false;
    }

    partial void OnSelectedAccentChanged(AccentOption value)
    {
        if (_applying || value is null) return;
        ThemeManager.Instance.ApplyAccent(value.Color);
    }
}
