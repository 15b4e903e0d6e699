/*
 * The program's version as its release tags carry it, read from the running program's assembly.
 */
using System.Reflection;

namespace FreeMyMemory.Core;

/// <summary>Facts fixed when the program was built.</summary>
public static class BuildInfo
{
    /// <summary>The version, e.g. 2.9.13: the informational version without its build metadata.</summary>
    public static string Version { get; } = Read(Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly);

    private static string Read(Assembly assembly)
    {
        string version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                         ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        int plus = version.IndexOf('+');
        return plus >= 0 ? version[..plus] : version;
    }
}
