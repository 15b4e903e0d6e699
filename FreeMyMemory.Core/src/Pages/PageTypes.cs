/*
 * The pages' small vocabularies: Home's sections in on-screen order, a group row's label and the
 * list's search and sort, the Performance page's spans, hotkey modifiers, the service
 * confirmations, row verbs and sorts, and the Turned off page's states.
 */
namespace FreeMyMemory.Core.Pages;

/// <summary>Home's sections; declared order is on-screen order, names build Home_Section_* keys.</summary>
public enum HomeSectionKind
{
    CanClose,
    InUse,
    CheckFirst,
    WindowsNeeds,
}

/// <summary>A group row's name and description.</summary>
public sealed record GroupLabel(string Name, string? Description);

/// <summary>The columns a group list sorts by.</summary>
public enum GroupSortColumn
{
    Name,
    Memory,
    Cpu,
    Disk,
    Gpu,
}

/// <summary>A group list's search text and sort.</summary>
public sealed record GroupQuery(string? Search, GroupSortColumn Sort, bool Descending)
{
    /// <summary>No search, biggest memory first.</summary>
    public static GroupQuery Default { get; } = new(null, GroupSortColumn.Memory, true);

    /// <summary>Sorting by the current column flips the direction; another column is selected as it is.</summary>
    public GroupQuery SortBy(GroupSortColumn column) =>
        column == Sort ? this with { Descending = !Descending } : this with { Sort = column };
}

/// <summary>The span the Performance page draws; the 60 s span is the default.</summary>
public enum HistoryWindow
{
    Fine = 0,
    FiveMinutes = 1,
}

/// <summary>Hotkey modifiers, numbered as Win32 MOD_* so RegisterHotKey takes them as they are.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8,
}

/// <summary>The confirmations a service action asks.</summary>
public enum ServiceConfirmKind
{
    Stop,
    KeepOff,
    KeepOffWindowsUpdate,
    Dependents,
    NoRestorePointOff,
    NoRestorePointFailed,
}

/// <summary>What a row action does.</summary>
public enum RowVerb
{
    Close,
    ForceStop,
    KeepOff,
    TurnOn,
}

/// <summary>Which list a row belongs to.</summary>
public enum RowSort
{
    AppGroup,
    Process,
    Service,
    Startup,
    TurnedOff,
    OtherTools,
    HiddenCopy,
}

/// <summary>Where a turned-off item stands now.</summary>
public enum TurnedOffState
{
    StillOff,
    OnAgain,
    NoLongerInstalled,
    BlockedByPolicy,
    Reverted,
}
