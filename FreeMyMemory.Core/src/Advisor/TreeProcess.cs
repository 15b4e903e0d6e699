using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// One process of a tree, tagged with whether it is a member of the family and whether it
/// is a helper.
/// </summary>
public sealed record TreeProcess(ProcessSample Process, bool IsMember, bool IsHelper);
