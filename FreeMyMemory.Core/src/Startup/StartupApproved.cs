/*
 * The Windows shell's StartupApproved value: 12 bytes, the first 02 (or 06) for on and 03 (or 07)
 * for off, and bytes 4 to 11 the UTC FILETIME at which the item was switched off.
 */
namespace FreeMyMemory.Core.Startup;

/// <summary>Reads and writes the StartupApproved value Explorer and Task Manager keep per startup item.</summary>
public static class StartupApproved
{
    private const int Length = 12, TimeOffset = 4;

    /// <summary>Whether the value says on, and when it was switched off; a missing value is on with no time.</summary>
    public static (bool enabled, DateTime? at) Decode(byte[]? value)
    {
        if (value is not { Length: > 0 }) return (true, null);
        // The low bit is the off flag: 02 and 06 are on, 03 and 07 off.
        var enabled = (value[0] & 1) == 0;
        if (enabled || value.Length < Length) return (enabled, null);
        var fileTime = BitConverter.ToInt64(value, TimeOffset);
        return (false, fileTime > 0 ? DateTime.FromFileTimeUtc(fileTime) : null);
    }

    /// <summary>The value for on, or for off stamped with <paramref name="utc"/>.</summary>
    public static byte[] Encode(bool enabled, DateTime utc)
    {
        var value = new byte[Length];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.TryWriteBytes(value.AsSpan(TimeOffset), utc.ToFileTimeUtc());
        return value;
    }
}
