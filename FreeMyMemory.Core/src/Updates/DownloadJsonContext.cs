using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeMyMemory.Core.Updates;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DownloadFacts))]
internal sealed partial class DownloadJsonContext : JsonSerializerContext;
