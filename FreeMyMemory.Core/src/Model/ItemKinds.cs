/*
 * The small vocabularies every listed item is described with: what kind of thing it is, how safe
 * it is to stop or keep off, how much the user lets the app do, a service's start type, and the
 * colour theme.
 */
namespace FreeMyMemory.Core.Model;

/// <summary>What a listed item is. Declared order matters: ranges and sorts follow it.</summary>
public enum ItemKind
{
    Process,
    AppGroup,
    Service,
    Startup,
}

/// <summary>How safe an item is to stop or keep off.</summary>
public enum Rating
{
    Safe,
    Optional,
    Feature,
    Essential,
    Unknown,
    Locked,
}

/// <summary>How much the user lets the app do; a higher level allows more.</summary>
public enum ProtectionLevel
{
    Novice = 0,
    Basic = 1,
    Expert = 2,
}

/// <summary>A Windows service's start type.</summary>
public enum ServiceStartType
{
    Automatic,
    AutomaticDelayed,
    Manual,
    Disabled,
}

/// <summary>The app's colour theme; System follows the Windows app theme.</summary>
public enum ThemeMode
{
    Dark = 0,
    Light = 1,
    System = 2,
}
