/*
 * The toast vocabulary: what a toast click opens (its wire words never change), the upkeep step
 * the toast registration needs, and whose copy the registration points at.
 */
namespace FreeMyMemory.Core.Notifications;

/// <summary>What a toast click opens; the wire words "window", "home", "about" never change.</summary>
public enum ToastAction
{
    Window,
    Home,
    About,
}

/// <summary>What the toast registration needs.</summary>
public enum RegistrationStep
{
    None,
    Repair,
    Remove,
}

/// <summary>Whose copy the toast registration points at.</summary>
public enum RegistrationOwner
{
    Missing,
    ThisCopy,
    AnotherCopy,
    Unreadable,
}
