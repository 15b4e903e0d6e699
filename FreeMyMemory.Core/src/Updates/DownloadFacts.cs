using System.Security.Cryptography;
using System.Text.Json;

namespace FreeMyMemory.Core.Updates;

/// <summary>The immutable download facts of a build used by the update flow.</summary>
internal sealed record DownloadFacts(
    string Pattern,
    DownloadFiles Files,
    string RuntimeName,
    int RuntimeMajor,
    string RuntimeMajorSince,
    string FirstSmallVersion);
