namespace FreeMyMemory.Core.Pages;

/// <summary>A named row: its key, display name, whether it has a window, and when it started (UTC).</summary>
public sealed record NameRow(string Key, string Name, bool HasWindow, DateTime StartUtc);
