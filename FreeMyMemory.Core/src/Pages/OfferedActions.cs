/*
 * Turns a row's facts into the actions its menu and buttons offer, so an action appears only when
 * it would take effect now.
 */
namespace FreeMyMemory.Core.Pages;

using FreeMyMemory.Core.Model;

/// <summary>Which row-menu entries a row offers.</summary>
/// <remarks>
/// Per-state menu/button items do not exist, so Force stop /
/// Keep off show only where they would do something NOW — else a click no-ops
/// (for example: already-disabled startup item, service stopped).
/// </remarks>
public sealed record RowFacts(
    RowSort Sort,
    ItemKind Kind,
    bool Windowless,
    bool ClosableCopy,
    bool ServiceRunning,
    bool ServiceOn,
    bool StartupOn,
    bool InUse,
    bool InUseChipOnly,
    bool HiddenCopyInUse,
    bool InformationOnly,
    bool CanStopNow,
    bool CanKeepOff,
    bool StillOpen,
    bool StartupColumns,
    bool CanTurnOn);

public sealed record Offered(
    bool Close,
    bool ForceStop,
    bool ForceStopButton,
    bool ForceStopInMenu,
    bool KeepOff,
    bool KeepOffButton,
    bool KeepOffInMenu,
    bool TurnOn);

public static class OfferedActions
{
    public static Offered For(RowFacts f)
    {
        ArgumentNullException.ThrowIfNull(f);

        // Hidden copies and turned-off rows are information rows. Apart from close on a closable
        // hidden copy, the only action they can offer is turning on.
        var info = f.Sort is RowSort.HiddenCopy or RowSort.TurnedOff or RowSort.OtherTools;
        // Any of these three conditions suppresses close and force stop, but keep off does not
        // check it.
        var chip = InUseChip.HidesActions(f.InUse, f.InUseChipOnly) || f.HiddenCopyInUse || f.InformationOnly;

        var close = f.Sort == RowSort.HiddenCopy
            ? f.ClosableCopy && !chip && f.CanStopNow
            : !info && !f.Windowless && f.ServiceRunning && !chip
                && f.Kind is >= ItemKind.Process and <= ItemKind.Startup
                && f.CanStopNow;

        // Force stop is for processes and app groups only: a service stops through close (the
        // service flow), and a Startup item can be closed but not force-stopped.
        var forceStop = f.Sort != RowSort.HiddenCopy && !info && !chip
            && f.Kind is >= ItemKind.Process and < ItemKind.Service
            && f.CanStopNow;

        // Both on-flags must be true whatever the kind, so an item that is already off offers
        // nothing to keep off.
        var keepOff = !info && !f.StartupColumns
            && f.Kind is ItemKind.Startup or ItemKind.Service
            && f.CanKeepOff
            && f.StartupOn && f.ServiceOn;

        // A windowless force stop shows only as a button. Keep off is a button for startup items
        // and a menu entry for services, never both.
        return new Offered(
            Close: close,
            ForceStop: forceStop,
            ForceStopButton: forceStop && (f.StillOpen || f.Windowless),
            ForceStopInMenu: forceStop && !f.Windowless,
            KeepOff: keepOff,
            KeepOffButton: keepOff && f.Kind == ItemKind.Startup,
            KeepOffInMenu: keepOff && f.Kind == ItemKind.Service,
            TurnOn: info && f.CanTurnOn);
    }
}
