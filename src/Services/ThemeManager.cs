/*
 * Keeps the app's light or dark variant and accent colour in line with saved settings and, while
 * FollowSystem is on, with the Windows personalization registry value. ApplyFromSettings loads the
 * saved accent, picks dark mode from the registry or from settings, and starts a two-second timer
 * that polls the registry. SetDark and ApplyAccent both end in ApplyAccentCore, which recolours
 * the shared accent brushes and raises the AccentColor notification. Theme changes that come from
 * the system or from startup are not written back to settings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;

namespace Jalvotia.Services;

public sealed partial class ThemeManager : ObservableObject
{
    public static ThemeManager Instance { get; } = new();

    static readonly Color BrandBlueLight = Color.Parse("#3882F6");
    static readonly Color BrandBlueDark = Color.Parse("#60A5FA");

    const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// DispatcherTimer raises Tick on the UI dispatcher, so SyncSystemTheme can touch application
    /// resources directly.
    /// </summary>
    readonly DispatcherTimer _systemWatcher;

    [ObservableProperty] bool isDark;
    [ObservableProperty] bool followSystem = true;
    public Color AccentColor { get; private set; } = Color.Parse("#3882F6");

    /// <summary>
    /// The accent the user chose. AccentColor holds the value actually shown, which can differ in
    /// dark mode.
    /// </summary>
    Color _accentBase = Color.Parse("#3882F6");

    ThemeManager()
    {
        _systemWatcher = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _systemWatcher.Tick += (_, _) => SyncSystemTheme();
    }

    public void ApplyFromSettings()
    {
        var s = SettingsService.Instance.Current;
        _accentBase = Color.Parse(s.AccentHex);
        ApplyAccentCore();

        FollowSystem = s.FollowSystemTheme;
        // While following the system, the stored IsDark value is ignored.
        var dark = FollowSystem ? IsSystemDark() : s.IsDark;
        SetDark(dark, persist: false);
        if (FollowSystem) _systemWatcher.Start();
    }

    public void SetFollowSystem(bool follow, bool persist = true)
    {
        FollowSystem = follow;
        if (persist)
        {
            SettingsService.Instance.Current.FollowSystemTheme = follow;
            SettingsService.Instance.Save();
        }

        if (follow)
        {
            // Syncs at once, so the change does not wait for the next tick.
            SyncSystemTheme();
            _systemWatcher.Start();
        }
        else
        {
            _systemWatcher.Stop();
        }
    }

    void SyncSystemTheme()
    {
        // Also stops the timer when FollowSystem was switched off without going through
        // SetFollowSystem.
        if (!FollowSystem)
        {
            _systemWatcher.Stop();
            return;
        }

        var dark = IsSystemDark();
        if (dark != IsDark)
            SetDark(dark, persist: false);
    }

    public static bool IsSystemDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A value of 0 means dark. A missing key or value, or any registry error, falls
            // through to light.
            var v = key?.GetValue("AppsUseLightTheme");
            if (v is not null)
                return Convert.ToInt32(v) == 0;
        }
        catch
        {
        }
        return false;
    }

    public void SetDark(bool value, bool persist = true)
    {
        if (persist)
        {
            SettingsService.Instance.Current.IsDark = value;
            SettingsService.Instance.Save();
        }

        // With no Application yet, only the flag and the accent state are updated.
        if (Application.Current is not null)
            Application.Current.RequestedThemeVariant = value ? ThemeVariant.Dark : ThemeVariant.Light;

        IsDark = value;
        ApplyAccentCore();
    }

    /// <summary>Apply accent color to the accent brush resources.</summary>
    public void ApplyAccent(Color color, bool persist = true)
    {
        _accentBase = color;
        if (persist)
        {
            SettingsService.Instance.Current.AccentHex = color.ToString();
            SettingsService.Instance.Save();
        }

        ApplyAccentCore();
    }

    void ApplyAccentCore()
    {
        // Only the exact light brand blue is swapped for its dark counterpart. Any custom accent
        // stays the same in both modes.
        var effective = IsDark && _accentBase == BrandBlueLight ? BrandBlueDark : _accentBase;
        AccentColor = effective;

        var res = Application.Current?.Resources;
        if (res is null) return;

        // The existing brush instances are recoloured in place, so controls bound to them update.
        // A missing resource or one of another type is skipped.
        if (res.TryGetResource("AccentBrush", null, out var accent) && accent is SolidColorBrush accentBrush)
            accentBrush.Color = effective;

        if (res.TryGetResource("AccentSoftBrush", null, out var soft) && soft is SolidColorBrush softBrush)
            softBrush.Color = Color.FromArgb(0x24, effective.R, effective.G, effective.B);

        // Raised by hand because AccentColor is a plain property.
        OnPropertyChanged(nameof(AccentColor));
    }
}
