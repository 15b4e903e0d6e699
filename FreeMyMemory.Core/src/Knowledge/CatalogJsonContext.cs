/*
 * The source-generated JSON reader for catalog.json: camelCase names and enums by name, as the
 * settings file is written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeMyMemory.Core.Knowledge;

/// <summary>Reads <see cref="CatalogFile"/> without reflection.</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.General, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true, UseStringEnumConverter = true, ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true)]
[JsonSerializable(typeof(CatalogFile))]
internal sealed partial class CatalogJsonContext : JsonSerializerContext;
