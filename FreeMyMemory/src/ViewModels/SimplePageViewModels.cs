/*
 * Declares immutable records for protection-level picker options and for placeholder pages that
 * carry only a title.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FreeMyMemory.Core;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// Immutable item for the protection-level picker: the level plus its display name and hint.
/// </summary>
public sealed record ProtectionOption(FreeMyMemory.Core.Model.ProtectionLevel Level, string Name, string Hint)
{
    /// <summary>
    /// Replaces the record's generated ToString so list controls show only the name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record PlaceholderPageViewModel(string Title);
