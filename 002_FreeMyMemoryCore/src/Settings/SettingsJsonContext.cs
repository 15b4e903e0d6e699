using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeMyMemory.Core.Settings
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(JsonSerializerDefaults.General, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, UseStringEnumConverter = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FreeMyMemory.Core.Settings.AppSettings))]
    internal sealed partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
