/*
 * Loads saved login entries from the shared CredentialStore into an observable list the view binds
 * to, and keeps that list and the store in step as entries are added or deleted. The Selected
 * entry is what the save, delete and copy commands act on, and changing it always hides the
 * password again. Each command reports its outcome through StatusMessage, with HasError marking a
 * failure.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalvotia.Services;

namespace Jalvotia.ViewModels;

/// <summary>
/// Менеджер учётных данных: записи с названием и паролем и копирование пароля в буфер обмена.
/// </summary>
public partial class CredentialsViewModel : ViewModelBase
{
    private readonly CredentialStore _store = CredentialStore.Instance;

    public CredentialsViewModel()
    {
        // Load runs before Items is read, so the list is filled from the loaded entries.
        _store.Load();
        foreach (var item in _store.Items)
            Items.Add(item);
        // Subscribed after the initial fill, so the loop's adds raise no notifications. HasItems
        // and EmptyHint are computed, so any later count change has to announce them here.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(EmptyHint));
        };
        // Preselects the first entry, or null when nothing is stored, which leaves HasSelection
        // false.
        Selected = Items.Count > 0 ? Items[0] : null;
    }

    public ObservableCollection<CredentialEntry> Items { get; } = new();

    [ObservableProperty] private CredentialEntry? _selected;
    [ObservableProperty] private bool _isPasswordVisible;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _hasError;

    public Geometry KeyIcon { get; } = Geometry.Parse(
        "M7,14A2,2 0 0,1 5,12A2,2 0 0,1 7,10A2,2 0 0,1 9,12A2,2 0 0,1 7,14M12.65,10C11.83,7.67 9.61,6 7,6A6,6 0 0,0 1,12A6,6 0 0,0 7,18C9.61,18 11.83,16.33 12.65,14H17V18H21V14H23V10H12.65Z");
    public Geometry PlusIcon { get; } = Geometry.Parse(
        "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z");
    public Geometry CopyIcon { get; } = Geometry.Parse(
        "M19,21H8V7H19M19,5H8A2,2 0 0,0 6,7V21A2,2 0 0,0 8,23H19A2,2 0 0,0 21,21V7A2,2 0 0,0 19,5M16,1H4A2,2 0 0,0 2,3V17H4V3H16V1Z");

    public bool HasItems => Items.Count > 0;
    public bool HasSelection => Selected != null;
    public bool EmptyHint => Items.Count == 0;

    /// <summary>
    /// Generated hook that runs after Selected changes. HasSelection has no notify attribute, so it
    /// is raised here.
    /// </summary>
    partial void OnSelectedChanged(CredentialEntry? value)
    {
        IsPasswordVisible = false;
        OnPropertyChanged(nameof(HasSelection));
    }

    [RelayCommand]
    private void Add()
    {
        // The store creates the entry and is saved before the list shows it, so a blank entry is
        // persisted even if the user never fills it in.
        var entry = _store.Add();
        _store.Save();
        Items.Add(entry);
        Selected = entry;
        HasError = false;
        StatusMessage = "Создана новая запись. Заполните поля и сохраните.";
    }

    [RelayCommand]
    private void Save()
    {
        if (Selected == null) return;
        // Only Title is checked, and a whitespace-only title such as "   " is rejected. An empty
        // password is allowed.
        if (string.IsNullOrWhiteSpace(Selected.Title))
        {
            HasError = true;
            StatusMessage = "Укажите название записи.";
            return;
        }
        // Stamped with local time before Save, so the written data carries the new time.
        Selected.Updated = DateTime.Now;
        _store.Save();
        HasError = false;
        StatusMessage = "Сохранено.";
    }

    [RelayCommand]
    private void Delete()
    {
        if (Selected == null) return;
        // Held in a local so the store and the list both remove the same entry.
        var entry = Selected;
        _store.Remove(entry);
        Items.Remove(entry);
        // Selection jumps to the first remaining entry rather than a neighbour, or to null when
        // the last one is gone.
        Selected = Items.Count > 0 ? Items[0] : null;
        HasError = false;
        StatusMessage = "Запись удалена.";
    }

    [RelayCommand]
    private void CopyPassword()
    {
        // A missing selection and an empty password give the same error. A whitespace-only
        // password passes this check and is copied.
        if (Selected == null || string.IsNullOrEmpty(Selected.Password))
        {
            HasError = true;
            StatusMessage = "Пароль не заполнен.";
            return;
        }
        App.CopyText(Selected.Password);
        HasError = false;
        StatusMessage = "Пароль скопирован в буфер обмена.";
    }
}
