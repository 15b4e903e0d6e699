/*
 * Keeps the learned usual memory in FreeMyMemory.baseline.json beside the settings file. Load
 * reads it back, and an unreadable file is moved aside rather than overwritten. SaveIfChanged
 * writes only unsaved changes, through a temporary file that replaces the old one. Forget clears
 * the memory and deletes the file at once.
 */
namespace FreeMyMemory.Core.Advisor;

/// <summary>The usual-memory file: load, save when changed, forget.</summary>
public sealed class UsualMemoryStore(string path)
{
    private readonly string _path = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>
    /// The memory the file holds; empty when there is no file. When the file cannot be read,
    /// <paramref name="note"/> says why, the file is moved aside, and the memory starts empty.
    /// </summary>
    public UsualMemory Load(out string? note)
    {
        note = null;
        if (!File.Exists(_path)) return new UsualMemory();
        UsualMemory memory;
        try
        {
            memory = UsualMemory.FromJson(File.ReadAllText(_path), out note);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            note = e.Message;
            memory = new UsualMemory();
        }

        // Kept beside the new file, so months of learning are never overwritten by a fresh start.
        if (note is not null)
        {
            try { File.Move(_path, _path + ".unreadable", overwrite: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { note += "; " + e.Message; }
        }
        return memory;
    }

    /// <summary>
    /// Writes the memory when it has unsaved changes, replacing the file in one step. Throws
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/> when it cannot write.
    /// </summary>
    public void SaveIfChanged(UsualMemory memory)
    {
        ArgumentNullException.ThrowIfNull(memory);
        if (!memory.Changed) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, memory.ToJson());
        File.Move(temp, _path, overwrite: true);
        memory.MarkSaved();
    }

    /// <summary>Clears the memory and deletes the file at once; false when the file could not be deleted.</summary>
    public bool Forget(UsualMemory memory)
    {
        ArgumentNullException.ThrowIfNull(memory);
        memory.Clear();
        try
        {
            File.Delete(_path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
