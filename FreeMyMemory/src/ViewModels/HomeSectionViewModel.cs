/*
 * Drives one Home section from the listings it is handed. The constructor fixes the title from the
 * kind and takes the initial open state. Each Apply rewrites the header, the visibility and the
 * "more" text from a HomeSection. Changing IsOpen saves the new state through the remember hook,
 * and a failed save is only logged. Apply never touches Rows; other code fills them.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// One of the Home sections: a header with its item count and memory, a link to the rest of
/// the list, and the ranked items underneath. The header toggles it open/closed, and the open
/// state is remembered in the settings file.
/// </summary>
public sealed class HomeSectionViewModel : ObservableObject
{
    /// <summary>
    /// Called with the new open state; returns whether the settings file took it.
    /// </summary>
    private readonly Func<bool, bool> _remember;
    private bool _isOpen;
    private bool _hasMore;
    /// <summary>
    /// Starts empty, so the section stays hidden until the first Apply says otherwise.
    /// </summary>
    private bool _isEmpty = true;       // until the first listing says otherwise
    private string _moreText = "";
    private string _headerText = "";

    /// <summary>The section's ranked rows, in display order.</summary>
    public ObservableCollection<ItemRowViewModel> Rows { get; } = [];

    public HomeSectionViewModel(HomeSectionKind kind, bool isOpen, Func<bool, bool> remember)
    {
        Kind = kind;
        _isOpen = isOpen;
        _remember = remember ?? throw new ArgumentNullException(nameof(remember));
        // A kind whose title key has no text shows its enum name instead.
        Title = Text.Get(HomeSections.TitleKey(kind)) ?? kind.ToString();
        // The header is the bare title until the first Apply adds the count and memory.
        _headerText = Title;
        ToggleCommand = new RelayCommand(() => IsOpen = !IsOpen);
    }

    public HomeSectionKind Kind { get; }

    /// <summary>The section's own name — never changes.</summary>
    public string Title { get; }

    /// <summary>
    /// The header's words: the section name, how many items back it, how much memory they hold.
    /// Changes with every listing.
    /// </summary>
    public string HeaderText
    {
        get => _headerText;
        private set => SetProperty(ref _headerText, value);
    }

    /// <summary>The section's accessibility name, which follows <see cref="HeaderText"/> as it reports counts and memory.</summary>
    public override string ToString() => HeaderText;

    /// <summary>Open state — remembered in the settings file through the hook.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Setting the same value returns early and saves nothing.
            if (!SetProperty(ref _isOpen, value))
                return;
            OnPropertyChanged(nameof(Glyph));
            OnPropertyChanged(nameof(ShowRows));
            OnPropertyChanged(nameof(ShowMore));
            // A failed save is not rolled back: the section stays toggled for this run, and only
            // the log records it.
            if (!_remember(value))
                AppLog.Warn("A Home section's open state couldn't be saved to the settings file");
        }
    }

    /// <summary>The chevron glyph — open or closed.</summary>
    public string Glyph => _isOpen ? "\uE70D" : "\uE76C";

    /// <summary>There's something to show in this section.</summary>
    public bool IsVisible => !_isEmpty;

    /// <summary>True when there are rows to show and the section is open.</summary>
    public bool ShowRows => _isOpen && !_isEmpty;

    /// <summary>
    /// True when the section is open and there are more items than the shown ones.
    /// </summary>
    public bool ShowMore => _isOpen && _hasMore;

    /// <summary>The "more items" label — already composed with the right count.</summary>
    public string MoreText
    {
        get => _moreText;
        private set => SetProperty(ref _moreText, value);
    }

    /// <summary>Header click — toggles the section.</summary>
    public IRelayCommand ToggleCommand { get; }

    internal void Apply(HomeSection section)
    {
        // The count's wording is looked up by a key that depends on the count. Missing text falls
        // back to "{0}", showing the bare number.
        var count = Text.F(Text.Get(HomeSections.CountKey(section.Count)) ?? "{0}", section.Count);
        HeaderText = Text.F(Strings.Home_Section_Header,
            Title,
            count,
            Core.Formatting.Format.Bytes(section.TotalBytes));

        // Visibility is re-announced only when emptiness actually changes.
        if (_isEmpty != section.IsEmpty)
        {
            _isEmpty = section.IsEmpty;
            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(ShowRows));
        }

        // MoreText is recomputed on every listing, even while ShowMore is false, so it is already
        // right when the section opens.
        var left = HomeSections.MoreCount(section);
        MoreText = Text.F(Text.Get(HomeSections.MoreKey(left)) ?? "{0}", left);
        // Only a change in HasMore re-announces ShowMore; the open state is the setter's part.
        if (_hasMore != section.HasMore)
        {
            _hasMore = section.HasMore;
            OnPropertyChanged(nameof(ShowMore));
        }
    }
}
