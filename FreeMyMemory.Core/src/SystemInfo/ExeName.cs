/*
 * The running program's file name, for messages that name it.
 */
namespace FreeMyMemory.Core.SystemInfo;

/// <summary>The running program's file name.</summary>
public static class ExeName
{
    /// <summary>The running exe's file name, e.g. FreeMyMemory.exe.</summary>
    public static string Running { get; } = Path.GetFileName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.FriendlyName;
}
