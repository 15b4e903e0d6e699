/*
 * Shapes the metric readers hand on: which apps use the microphone, and PDH's formatted counter
 * value as the native call writes it.
 */
using System.Runtime.InteropServices;

namespace FreeMyMemory.Core.Metrics;

/// <summary>The apps using the microphone, by exe path and by package family.</summary>
public sealed record MicrophoneUse(IReadOnlySet<string> Paths, IReadOnlySet<string> PackageFamilies)
{
    /// <summary>Nobody uses the microphone.</summary>
    public static MicrophoneUse Nobody { get; } = new(
        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(StringComparer.OrdinalIgnoreCase));
}

/// <summary>PDH_FMT_COUNTERVALUE for a double: status, padding, value (16 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct PdhValueNative
{
    /// <summary>The counter's status (PDH_CSTATUS_*).</summary>
    public uint CStatus;

    /// <summary>The formatted value.</summary>
    public double Value;
}
