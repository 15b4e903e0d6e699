/*
 * The safety vocabulary shared by rows and actions: the tone a badge is drawn in, why an action
 * is locked, whose startup entry it is, and the signature check the rater asks.
 */
namespace FreeMyMemory.Core.Safety;

/// <summary>Colour of a badge, status word or chip; the themes give each value a brush.</summary>
public enum BadgeTone
{
    Info,
    Accent,
    Warn,
    Danger,
    Good,
    Limited,
    Bad,
    Smooth,
    Standard,
    Light,
    Rare,
}

/// <summary>Why a row's action is locked.</summary>
public enum BlockReason
{
    None,
    WindowsNeedsIt,
    CannotStop,
    NeverKeepOff,
    NeedsLevel,
}

/// <summary>Whose startup entry it is: the current user's, or every user's (needs admin).</summary>
public enum StartupScope
{
    PerUser,
    AllUsers,
}

/// <summary>Tells whether a file carries a valid Microsoft signature.</summary>
public interface ISignatureChecker
{
    /// <summary>True when the file at <paramref name="path"/> is validly signed by Microsoft.</summary>
    bool IsMicrosoftSigned(string path);
}
