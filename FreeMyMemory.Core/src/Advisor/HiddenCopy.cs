/*
 * Describes one browser copy running on its own profile and derives from its fields whether it may
 * be offered for closing. Closable chains three tests: WillBeClosable rules out the default
 * profile, a live owner, and an unnamed owner unless the tree listens; CouldClose adds the minimum
 * age from HiddenCopies.RequiredAge, longer when the owner is unknown; Closable then needs InUse
 * to be None. For instance, an orphaned copy on a non-default profile with a named owner passes
 * WillBeClosable but stays unclosable until Age reaches RequiredAge(false). BrowserCopies tallies
 * such copies per browser as a count and byte total.
 */
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Processes;

namespace FreeMyMemory.Core.Advisor;

/// <summary>
/// Memory held by a copy of a browser running against a profile directory
/// distinct from the one in use by any other instance.
///
/// <see cref="HiddenCopy.Tree"/> is what is shown and what would be closed.
/// </summary>
public sealed record HiddenCopy(
    AppGroup Group,
    HiddenCopyFlags Flags,
    string ProfileDir,
    bool DefaultProfile,
    /// <summary>The live owner, when there is one; null for an orphaned copy.</summary>
    ProcessSample LiveParent,
    TimeSpan Age,
    IReadOnlyList<ProcessSample> Tree,
    InUseReason InUse,
    string BrowserName,
    string ParentName,
    /// <summary>
    /// A live chain exists, but nothing above it could be named. It lengthens
    /// the required age and asks for a listener before the copy may be closed.
    /// </summary>
    bool ParentUnknown = false,
    /// <summary>The tree holds a listening socket.</summary>
    bool HasPort = false)
{
    /// <summary>The owner is running. The strongest single fact there is.</summary>
    public bool ParentAlive => LiveParent != null;

    /// <summary>Private bytes across the whole tree - what closing reclaims, no more, no less.</summary>
    public long TreeBytes => Tree.Sum(p => p.PrivateBytes);

    /// <summary>The owner could not be named and the tree holds a listener.</summary>
    public bool StartedByAdmin => ParentUnknown && HasPort;

    /// <summary>
    /// How long the copy must have been running before it is shown as reclaimable;
    /// it depends on whether the owner could be named.
    /// </summary>
    public TimeSpan RequiredAge => HiddenCopies.RequiredAge(ParentUnknown);

    /// <summary>Would be closable, and old enough.</summary>
    public bool CouldClose => WillBeClosable && Age >= RequiredAge;

    /// <summary>
    /// Not the default profile, no live owner, and an owner that could not be
    /// named only when the tree holds a listener.
    /// </summary>
    public bool WillBeClosable => !DefaultProfile && !ParentAlive && (!ParentUnknown || HasPort);

    /// <summary>Could close, and the profile is not in use.</summary>
    public bool Closable => CouldClose && InUse == InUseReason.None;

    /// <summary>
    /// Computed from ProfileDir on every read; nothing is cached.
    /// </summary>
    public string ProfileLeaf => BrowserCommandLine.Leaf(ProfileDir);
}

/// <summary>
/// How many extra copies of one browser are running and what they hold.
/// </summary>
public sealed record BrowserCopies(string Browser, int Count, long Bytes);
