/*
 * Presents the clipboard history store as a filtered list with one selected entry, an empty-state
 * message and a total count. Every Query change and every deletion runs Reload. Reload queries
 * ClipboardStore again, rebuilds Items, restores or resets the selection, and then announces the
 * computed properties, which hold no state of their own. MoveSelection steps Selected through the
 * current Items and wraps around at both ends.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Jalvotia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jalvotia.ViewModels;

/// <summary>
/// Clipboard history with search.
/// </summary>
public partial class ClipboardViewModel : ViewModelBase
{
    /// <summary>
    /// Each access returns the shared store singleton, so every instance reads and changes the same
    /// history.
    /// </summary>
    private static ClipboardStore Store => ClipboardStore.Instance;

    public ObservableCollection<ClipboardEntry> Items { get; } = new();

    [ObservableProperty] private string query = "";
    [ObservableProperty] private ClipboardEntry? selected;

    public Geometry Icon { get; } = Geometry.Parse(
        "M19,20H5V4H7V7H17V4H19M12,4A1,1 0 0,1 13,5A1,1 0 0,1 12,6A1,1 0 0,1 11,5A1,1 0 0,1 12,4M19,2H14.82C14.4,0.84 13.3,0 12,0C10.7,0 9.6,0.84 9.18,2H5A2,2 0 0,0 3,4V20A2,2 0 0,0 5,22H19A2,2 0 0,0 21,20V4A2,2 0 0,0 19,2Z");

    public Geometry SearchIcon { get; } = Geometry.Parse(
        "M9.5,3A6.5,6.5 0 0,1 16,9.5C16,11.11 15.41,12.59 14.44,13.73L14.71,14H15.5L20.5,19L19,20.5L14,15.5V14.71L13.73,14.44C12.59,15.41 11.11,16 9.5,16A6.5,6.5 0 0,1 3,9.5A6.5,6.5 0 0,1 9.5,3M9.5,5C7,5 5,7 5,9.5C5,12 7,14 9.5,14C12,14 14,12 14,9.5C14,7 12,5 9.5,5Z");

    public Geometry CloseIcon { get; } = Geometry.Parse(
        "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z");

    public ClipboardViewModel()
    {
        Reload();
    }

    /// <summary>
    /// Each change to the search text triggers a full reload.
    /// </summary>
    partial void OnQueryChanged(string value) => Reload();

    public bool HasItems => Items.Count > 0;
    public bool ShowEmpty => Items.Count == 0;

    /// <summary>
    /// A query of only spaces counts as empty, so the empty-history message is shown rather than
    /// the no-matches one.
    /// </summary>
    public string EmptyTitle => Query.Trim().Length > 0 ? "Ничего не найдено" : "История пуста";

    public string EmptyHint => Query.Trim().Length > 0
        ? "Попробуйте другой запрос"
        : "Скопируйте текст — он появится здесь";

    /// <summary>
    /// Counts the whole store, not the filtered Items, so the text doesn't change with the query.
    /// </summary>
    public string TotalText => Store.Count > 0 ? $"Записей: {Store.Count:N0}" : "Пока пусто";

    public void Reload()
    {
        var keep = Selected;
        Items.Clear();
        // Results are capped at the store's Limit.
        foreach (var e in Store.Search(Query, Store.Limit))
            Items.Add(e);

        // If the previously selected entry is still among the results it stays selected; otherwise
        // the first result is selected. When there are no results, the selection is cleared.
        Selected = Items.Count == 0
            ? null
            : keep is not null && Items.Contains(keep) ? keep : Items[0];

        // These computed properties depend on Items, Query or the store, none of which raise
        // notifications for them, so they are announced here.
        OnPropertyChanged(nameof(HasItems));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(TotalText));
    }

    public void Delete(ClipboardEntry? entry)
    {
        if (entry is null) return;
        Store.Remove(entry);
        Reload();
    }

    public void MoveSelection(int delta)
    {
        if (Items.Count == 0) return;
        // IndexOf returns -1 when Selected is not in Items, so a delta of 1 then lands on index 0.
        int i = Selected is null ? 0 : Items.IndexOf(Selected);
        i = (i + delta) % Items.Count;
        // C#'s remainder keeps the sign of the dividend. With 5 items, index 0 and delta -1 give
        // -1, which is corrected to 4; index 4 and delta 1 wrap to 0.
        if (i < 0) i += Items.Count;
        Selected = Items[i];
    }
}
