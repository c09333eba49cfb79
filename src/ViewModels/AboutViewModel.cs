/*
 * Builds the data for the about and settings page: a version label from the App assembly, the
 * settings and credentials file paths, the hotkey text, an indexed-file count, vector icons and
 * two commands. The version and icons are fixed when the object is built. The paths and hotkey are
 * read from the service singletons on each get. The index count is captured by Refresh and changes
 * only when Refresh is called again.
 */
using System;
using System.IO;
using Avalonia.Media;
using Jalvotia.Search;
using Jalvotia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalvotia.ViewModels;

/// <summary>
/// Settings + about view.
/// </summary>
public partial class AboutViewModel : ViewModelBase
{
    public AboutViewModel()
    {
        var v = typeof(App).Assembly.GetName().Version;
        VersionText = v is not null ? $"Версия {v.Major}.{v.Minor}.{v.Build}" : "Версия 0.1.0";
        // Gives the field a non-null value before Refresh runs. Refresh overwrites it at the end
        // of the constructor.
        IndexText   = "";

        FolderIcon   = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8A2,2 0 0,0 20,6H12L10,4Z");
        InfoIcon     = Geometry.Parse("M11,9H13V7H11M12,20C7.59,20 4,16.41 4,12C4,7.59 7.59,4 12,4C16.41,4 20,7.59 20,12C20,16.41 16.41,20 12,20M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M11,17H13V11H11V17Z");
        KeyIcon      = Geometry.Parse("M7,14A2,2 0 0,1 5,12A2,2 0 0,1 7,10A2,2 0 0,1 9,12A2,2 0 0,1 7,14M12.65,10C11.83,7.67 9.61,6 7,6A6,6 0 0,0 1,12A6,6 0 0,0 7,18C9.61,18 11.83,16.33 12.65,14H17V18H21V14H23V10H12.65Z");
        DonateIcon   = Geometry.Parse("M12,21.35L10.04,19.4C5.42,14.82 2,11.79 2,8.5C2,5.78 4.14,3.6 6.85,3.6C8.41,3.6 9.91,4.34 11,5.5C12.09,4.34 13.59,3.6 15.15,3.6C17.86,3.6 20,5.78 20,8.5C20,11.79 16.58,14.82 12,21.35Z");
        OpenExternalIcon = Geometry.Parse("M14,3V5H17.59L7.76,14.83L9.17,16.24L19,6.41V10H21V3M19,19H5V5H12V3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V12H19V19Z");
        KeyboardIcon = Geometry.Parse("M19,10H17.5V8H19V10M19,5H17.5V7H19V5M15,10H13.5V8H15V10M15,5H13.5V7H15V5M11,10H9.5V8H11V10M11,5H9.5V7H11V5M7,10H5.5V8H7V10M7,5H5.5V7H7V5M19,12H5V15H19V12M21,3H3A2,2 0 0,0 1,5V17A2,2 0 0,0 3,19H21A2,2 0 0,0 23,17V5A2,2 0 0,0 21,3Z");

        Refresh();
    }

    public string VersionText { get; }
    public string SettingsPath => SettingsService.Instance.FilePath;
    public string CredentialsPath => CredentialStore.Instance.FilePath;
    /// <summary>
    /// Read from the current settings on every get. This class raises no change notification for
    /// it, so a view sees a new hotkey only when it reads the property again.
    /// </summary>
    public string HotkeyText => "Горячая клавиша: " + SettingsService.Instance.Current.Hotkey;

    [ObservableProperty] private string indexText;

    public Geometry FolderIcon { get; }
    public Geometry InfoIcon { get; }
    public Geometry KeyIcon { get; }
    public Geometry DonateIcon { get; }
    public Geometry OpenExternalIcon { get; }

    public string DonateUrl => "https://donate.example/p/placeholder";
    public string DonateUrlShort => "donate.example/p/placeholder";

    public Geometry KeyboardIcon { get; }

    public void Refresh()
    {
        // N0 formats the count with group separators and no decimals, following the current
        // culture. For example, 12345 becomes 12,345 under an English culture.
        IndexText = $"Файлов в индексе: {FileIndex.Instance.Count:N0}";
    }

    /// <summary>
    /// The toolkit generates an OpenSettingsFolderCommand property from this method, which views
    /// bind to.
    /// </summary>
    [RelayCommand]
    private void OpenSettingsFolder()
    {
        var folder = SettingsService.Instance.FolderPath;
        // CreateDirectory does nothing if the folder already exists. Calling it first means the
        // folder exists before the shell is asked to open it.
        Directory.CreateDirectory(folder);
        Shell.OpenFolder(folder);
    }

    [RelayCommand]
    private void OpenLauncherSettings()
    {
        App.ShowSettings();
    }
}
