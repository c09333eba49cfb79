/*
 * Code-behind for the folder settings page. Browse opens a single-folder picker and passes the
 * chosen local path to the view model's AddRoot. Each list row's remove button carries its folder
 * string in Tag, which goes to RemoveRoot.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Jalvotia.ViewModels;

namespace Jalvotia.Views;

public partial class FilesView : UserControl
{
    public FilesView()
    {
        InitializeComponent();
    }

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var top = TopLevel.GetTopLevel(this);
            // Returns silently when the control has no window or storage provider.
            if (top?.StorageProvider is not { } provider) return;
            var options = new FolderPickerOpenOptions { Title = "Папка для поиска", AllowMultiple = false };
            IReadOnlyList<IStorageFolder> folders = await provider.OpenFolderPickerAsync(options);
            if (folders.Count == 0 || DataContext is not FilesViewModel vm) return;
            // Picked folders without a local file-system path yield null and are not added.
            var path = folders[0].TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path)) vm.AddRoot(path);
        }
        catch { }
    }

    private void OnRemoveClick(object? sender, RoutedEventArgs e)
    {
        // Tag is bound to the row's folder path.
        if (sender is not Button { Tag: string root }) return;
        if (DataContext is FilesViewModel vm) vm.RemoveRoot(root);
    }
}
