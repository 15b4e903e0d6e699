/*
 * Builds an in-memory lookup of known programs and services from a JSON catalog embedded in the
 * assembly. Parse deserializes the entries and lowercases their match keys. The constructor then
 * puts each key into either a service table or a process table, both case-insensitive. FindProcess
 * tries an exact executable name first and then any trailing-asterisk prefix keys, while
 * FindService matches exact names only.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Knowledge;

public sealed class Catalog
{
    private const string ResourceName = "FreeMyMemory.Core.Catalog.catalog.json";

    private readonly Dictionary<string, CatalogEntry> _processes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CatalogEntry> _services = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Prefix, CatalogEntry Entry)> _processPrefixes = [];

    /// <summary>
    /// A match key may appear only once per table, or loading throws. A key like "foo*" is stored
    /// verbatim as an exact key and also as the prefix "foo", but a lone "*" never becomes a
    /// prefix. Every kind other than Service counts as a process.
    /// </summary>
    private Catalog(IReadOnlyList<CatalogEntry> entries)
    {
        Entries = entries;
        foreach (var entry in entries)
        {
            var table = entry.Kind is ItemKind.Service ? _services : _processes;
            foreach (var key in entry.Match)
            {
                if (!table.TryAdd(key, entry))
                    throw new InvalidDataException($"Catalog match key '{key}' is used by both '{table[key].Id}' and '{entry.Id}'.");

                if (entry.Kind is not ItemKind.Service && key.Length > 1 && key.EndsWith('*'))
                    _processPrefixes.Add((key[..^1], entry));
            }
        }
    }

    public IReadOnlyList<CatalogEntry> Entries { get; }

    public static Catalog LoadEmbedded()
    {
        using var stream = typeof(Catalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource {ResourceName} not found.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static Catalog Parse(string json)
    {
        var file = JsonSerializer.Deserialize<CatalogFile>(json, CatalogJsonContext.Default.CatalogFile)
            ?? throw new InvalidDataException("Catalog is empty.");

        // Records are immutable, so each entry is copied with its lowercased Match list before
        // indexing.
        var entries = file.Entries
            .Select(e => e with { Match = e.Match.Select(m => m.ToLowerInvariant()).ToList() })
            .ToList();
        return new Catalog(entries);
    }

    public CatalogEntry? FindProcess(string exeName)
    {
        if (string.IsNullOrEmpty(exeName)) return null;
        if (_processes.TryGetValue(exeName, out var exact)) return exact;

        // Prefixes are tried in catalog order and the first hit wins, so "FooHelper.exe" returns
        // the "foo*" entry unless an earlier prefix also matches.
        foreach (var (prefix, entry) in _processPrefixes)
            if (exeName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return entry;

        return null;
    }

    public CatalogEntry? FindService(string serviceName) => _services.GetValueOrDefault(serviceName);
}

public sealed record CatalogEntry(
    string Id,
    ItemKind Kind,
    IReadOnlyList<string> Match,
    string ExpectedDir,
    string Name,
    string Description,
    string Category,
    Rating Rating,
    string Consequence,
    ServiceStartType? DefaultStartType,
    string Icon,
    string? MemoryTip = null,
    bool Pathless = false)
{
    public const int MaxMemoryTipLength = 140;
}
