using System.Collections.Generic;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// One moment's answer to both activity questions at once: audio peaks and microphone use,
/// both by process id.
/// </summary>
public sealed record ActivityReading(
    IReadOnlyDictionary<int, double> AudioPeaks, IReadOnlySet<int> MicrophonePids)
{
    /// <summary>Nothing answered.</summary>
    public static ActivityReading Nothing { get; } = new(new Dictionary<int, double>(), new HashSet<int>());
}
