using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Decides whether a group that is up for closing is still in use
/// </summary>
public interface IInUseJudge
{
    /// <summary>Hand over the latest sample and the groups that are up for closing</summary>
    void Observe(MetricsSnapshot snapshot, IReadOnlyList<RatedGroup> open);

    /// <summary>Is this group in use - for any reason?</summary>
    InUseReason Check(RatedGroup group, DateTime nowUtc);

    /// <summary>
    /// Is this nothing but background work - neither touched nor holding anything?
    /// <para/>
    /// Default so that a judge which knew nothing is safe
    /// </summary>
    bool IsBusyUnused(RatedGroup group, DateTime nowUtc) => false;
}
