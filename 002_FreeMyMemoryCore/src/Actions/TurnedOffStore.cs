using System;
using System.Collections.Generic;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Actions;

/// <summary>
/// One recorded "turn off" action — enough to know what we changed and how to put it back.
/// </summary>
/// <remarks>
/// <c>OriginalStartType</c> is meaningful for services; <c>OriginalEnabled</c> for startup
/// entries. Both are nullable, so a record carries only the value that applies to its kind.
/// </remarks>
public sealed record TurnedOffRecord(
    string ItemId,
    ItemKind Kind,
    string DisplayName,
    DateTime TurnedOffUtc,
    ServiceStartType? OriginalStartType,
    bool? OriginalEnabled,
    string UserSid);

/// <summary>
/// On-disk shape: a versioned wrapper so we can evolve the schema without guessing.
/// </summary>
internal sealed record TurnedOffFile(int Version, List<TurnedOffRecord> Records);
