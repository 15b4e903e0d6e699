/*
 * Tells which build variant an assembly is, from the "AppVariant" assembly metadata the build
 * sets; a build without the mark is the Small one.
 */
using System.Reflection;

namespace FreeMyMemory.Core.Updates;

/// <summary>The build variant of a program assembly.</summary>
public static class AppVariants
{
    // The metadata key the build sets to a variant's name.
    private const string MetadataKey = "AppVariant";

    /// <summary>The variant <paramref name="assembly"/> was built as; Small when unmarked.</summary>
    public static AppVariant FromAssembly(Assembly assembly) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == MetadataKey)?.Value is { } name
        && Enum.TryParse(name, ignoreCase: true, out AppVariant variant)
            ? variant
            : AppVariant.Small;
}
