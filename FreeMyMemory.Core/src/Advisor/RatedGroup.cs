/*
 * Pairs a group with its rating and in-use details; IsInUse is true for any reason flag.
 */
using System.Diagnostics.CodeAnalysis;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

public sealed record RatedGroup(AppGroup Group, RatedItem Rating)
{
    public InUseReason InUse { get; init; }
    public ProcessSample? ConsoleHost { get; init; }
    public bool BusyUnused { get; init; }

    public bool IsInUse => InUse != InUseReason.None;

    [MemberNotNullWhen(true, nameof(ConsoleHost))]
    public bool IsConsoleHosted => ConsoleHost is not null;

    /// <summary>
    /// The user must close it when a console hosts it or when its root exe is itself a console
    /// host.
    /// </summary>
    public bool CloseItYourself => IsConsoleHosted || ConsoleHosts.IsHost(Group.Root.ExeName);
}
