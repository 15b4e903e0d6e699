using System.Text.Json.Serialization;

namespace FreeMyMemory.Core.Updates;

// Source-generated JSON for AOT/trimmed publish (see UpdateChecker.CheckResultAsync).
[JsonSerializable(typeof(GitHubRelease))]
internal sealed partial class UpdateJsonContext : JsonSerializerContext
{
}
