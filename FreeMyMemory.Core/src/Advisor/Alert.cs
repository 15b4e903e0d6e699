/*
 * Declares the immutable record that carries one memory alert.
 */
namespace FreeMyMemory.Core.Advisor;

public sealed record Alert(
    string Kind,
    string Message,
    string? GroupKey = null,
    IReadOnlyList<string>? Args = null,
    string? Tip = null,
    bool StillGrowing = false);
