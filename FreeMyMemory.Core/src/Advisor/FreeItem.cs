/*
 * One app in the Free it now dialog: the group and its rating, whether it is ticked, and what
 * closing it came to. The owning FreeItNowSession makes every change; the dialog only reads.
 */
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

/// <summary>One freeable app and where closing it stands.</summary>
public sealed class FreeItem
{
    internal FreeItem(RatedGroup group)
    {
        Group = group.Group;
        Rating = group.Rating;
        BusyUnused = group.BusyUnused;
        // Every freeable app starts ticked: the plan offers all of them.
        IsChecked = true;
    }

    /// <summary>The app's process group as the plan found it.</summary>
    public AppGroup Group { get; }

    /// <summary>The app's rating; renewed just before it is closed.</summary>
    public RatedItem Rating { get; internal set; }

    /// <summary>It keeps working although it has not been used for a while.</summary>
    public bool BusyUnused { get; }

    /// <summary>Ticked to be closed.</summary>
    public bool IsChecked { get; internal set; }

    /// <summary>What closing it came to; Waiting until it was tried.</summary>
    public FreeItemState State { get; internal set; }

    /// <summary>The reason the action gave, filling {0} of the result text; null when none.</summary>
    public string? Detail { get; internal set; }

    /// <summary>It is still running after the close, so a force stop is offered.</summary>
    public bool CanForceStop { get; internal set; }
}
