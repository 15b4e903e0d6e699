/*
 * Presents one item of the free-up session as a result row. The icon, name, description line and
 * memory figure are worked out once, in the constructor. Every other property reads the item's
 * live state or the owner's phase each time it is read, so the owner calls Refresh after the
 * session changes and the bindings pick up the new values. Ticking an item and force-stopping it
 * both go through the owner's session; neither changes the item here.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// One row in the results: icon, name and memory, with a check box while the plan is being
/// chosen, a mark once an item is freed (or isn't), and — for what's left running — a force
/// stop of that one program.
/// </summary>
public sealed class FreeItemViewModel : ObservableObject
{
    /// <summary>
    /// The owning page. It supplies the session, the phase and the admin flag that several
    /// properties read, so this row keeps none of that state itself.
    /// </summary>
    private readonly FreeItNowViewModel _owner;

    internal FreeItemViewModel(FreeItem item, FreeItNowViewModel owner)
    {
        Item = item;
        _owner = owner;

        // The rating may have no catalog entry. Every use of entry below falls back when it is
        // null.
        var entry = item.Rating.Entry;
        Icon = Text.Icon(entry?.Icon);
        Name = new AppGroupSubject(item.Group, IsBackground: false).NameFor(entry, readFile: false);

        // A null or empty consequence uses the default. With a description, the line joins the
        // description and the consequence; without one, it is the consequence alone.
        var consequence = entry?.Consequence is { Length: > 0 } c ? c : Strings.FreeItNow_ConsequenceDefault;
        DescriptionLine = entry?.Description is { Length: > 0 } d
            ? Text.F(Strings.FreeItNow_Item_Line, d, consequence)
            : consequence;

        // Fixed when the row is made, because Refresh never raises MemoryText.
        MemoryText = Core.Formatting.Format.Bytes(item.Group.TotalPrivateBytes);

        // CanExecute reads ShowForceStop, which changes with the phase, so Refresh must call
        // NotifyCanExecuteChanged for the button to follow.
        ForceStopCommand = new AsyncRelayCommand(ForceStopAsync, () => ShowForceStop);
    }

    internal FreeItem Item { get; }

    /// <summary>The item's icon, as the catalog lists it.</summary>
    public string Icon { get; }

    public string Name { get; }

    public override string ToString() => Name;

    /// <summary>The program's description and the consequence, joined — or the consequence alone.</summary>
    public string DescriptionLine { get; }

    public string MemoryText { get; }

    /// <summary>The "busy but unused" chip's word — null when the item isn't.</summary>
    public string? BusyUnusedText => Item.BusyUnused
        ? Strings.Row_BusyUnused
        : null;

    public string BusyUnusedTooltip => Strings.Row_BusyUnused_Tooltip;

    /// <summary>The "pick your own" state: is this item ticked in the plan choice?</summary>
    public bool IsChecked
    {
        get => Item.IsChecked;
        set
        {
            // The session records the tick, and the getter reads Item.IsChecked back, so the box
            // shows whatever the session actually kept.
            _owner.Session.SetChecked(Item, value);
            OnPropertyChanged();
        }
    }

    /// <summary>The "Result" state: the item was part of what the session freed up.</summary>
    public bool ShownInResults => Item.IsChecked;

    /// <summary>
    /// While a plan is being chosen every item shows; afterwards only the ticked ones do.
    /// </summary>
    public bool IsVisible => _owner.IsChoosing || ShownInResults;

    /// <summary>The selection check box lives on the row while a plan is being chosen.</summary>
    public bool ShowCheckBox => _owner.IsChoosing;

    /// <summary>
    /// The outcome, in words — null when the item's state has no result text.
    /// </summary>
    public string? StatusText
    {
        get
        {
            // The key depends on the state and on admin rights. A null key means no status text; a
            // missing resource or detail formats as empty.
            var key = FreeItNowText.ResultKey(Item.State, _owner.Host.IsAdmin);
            return key is null ? null : Text.F(Text.Get(key) ?? "", Item.Detail ?? "");
        }
    }

    /// <summary>The outcome's success or trouble accent.</summary>
    public bool IsSuccess => Item.State is FreeItemState.Ended or FreeItemState.Restarted or FreeItemState.Freed;

    /// <summary>The force stop belongs to what's left running, once the results are shown.</summary>
    public bool ShowForceStop => Item.CanForceStop && _owner.Phase == FreeItNowPhase.Results;

    public string ForceStopText => Strings.Action_ForceStop;

    public IAsyncRelayCommand ForceStopCommand { get; }

    /// <summary>The session's record changed underneath this row — pull every fact that moves.</summary>
    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsChecked));
        OnPropertyChanged(nameof(ShownInResults));
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(ShowCheckBox));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsSuccess));
        OnPropertyChanged(nameof(ShowForceStop));
        ForceStopCommand.NotifyCanExecuteChanged();
    }

    private async Task ForceStopAsync()
    {
        // A declined confirmation does nothing. This method never updates the row itself: its
        // status changes only when Refresh is next called.
        if (!_owner.ConfirmForceStop(Text.F(Strings.Confirm_ForceStop, Name)))
            return;
        await _owner.Session.ForceStopAsync(Item);
    }
}
