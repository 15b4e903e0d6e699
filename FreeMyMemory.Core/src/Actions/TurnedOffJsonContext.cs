/*
 * The source-generated JSON shape of the undo store's files: enums as names, indented.
 */
using System.Text.Json.Serialization;

namespace FreeMyMemory.Core.Actions;

[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(TurnedOffFile))]
internal sealed partial class TurnedOffJsonContext : JsonSerializerContext;
