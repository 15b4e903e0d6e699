/*
 * One radio-style choice. Checking it only runs the select action, and the owner then calls Sync
 * to mark whichever mode is actually running, so the flag always follows real state.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace FreeMyMemory.ViewModels;

/// <summary>One choice in a group of radio-button rows. Picking one runs its select action; the neighbours are
/// switched off through <see cref="Sync"/>, so Settings shows the mode that is actually running.</summary>
public sealed class SettingChoice : ObservableObject
{
    readonly Action _select;
    bool _isChecked;

    public SettingChoice(string group, string label, Action select)
    {
        _select = select;
        Group = group;
        Label = label;
    }

    public string Group { get; }
    public string Label { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Checking does not store true; the choice stays unchecked until Sync confirms it.
            // Unchecking is stored directly.
            if (value) _select();
            else SetProperty(ref _isChecked, value);
        }
    }

    internal void Sync(bool on) => SetProperty(ref _isChecked, on);

    /// <summary>The combo's display text.</summary>
    public override string ToString() => Label;
}
