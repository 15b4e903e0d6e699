/*
 * Holds one navigation entry whose key and title are fixed at construction, while IsSelected can
 * change and notifies a bound tree of the current selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// One entry of the navigation tree, identified by <see cref="Key"/> and shown with <see cref="Title"/>.
/// </summary>
public sealed class NavItemViewModel : ObservableObject
{
    private bool _isSelected;

    public NavItemViewModel(string key, string title)
    {
        Key = key;
        Title = title;
    }

    /// <summary>Stable key of the entry.</summary>
    public string Key { get; }

    /// <summary>The title shown for the entry.</summary>
    public string Title { get; }

    /// <summary>
    /// SetProperty raises PropertyChanged only when the value actually differs, so selecting an
    /// entry that is already selected sends no notification.
    /// </summary>
    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

    public override string ToString() => Title;
}
