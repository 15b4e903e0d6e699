/*
 * Tests of the advisor: the usual-memory file kept beside the settings.
 */
using FreeMyMemory.Core.Advisor;

namespace FreeMyMemory.Core.Tests;

public sealed class AdvisorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fmm-advisor-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Usual_memory_is_saved_loaded_and_forgotten()
    {
        var path = Path.Combine(_dir, "FreeMyMemory.baseline.json");
        var store = new UsualMemoryStore(path);
        var usual = store.Load(out var note);
        Assert.Null(note);

        usual.Record([("notepad.exe", 300L << 20)], new DateOnly(2026, 11, 2));
        store.SaveIfChanged(usual);
        Assert.False(usual.Changed);

        var loaded = new UsualMemoryStore(path).Load(out note);
        Assert.Null(note);
        Assert.Equal(1, loaded.MinutesOf("notepad.exe"));

        Assert.True(store.Forget(loaded));
        Assert.Equal(0, loaded.Count);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void An_unreadable_usual_memory_file_is_moved_aside_not_overwritten()
    {
        var path = Path.Combine(_dir, "FreeMyMemory.baseline.json");
        File.WriteAllText(path, "{\"version\":99}");

        var usual = new UsualMemoryStore(path).Load(out var note);

        Assert.NotNull(note);
        Assert.Equal(0, usual.Count);
        Assert.False(File.Exists(path));
        Assert.Equal("{\"version\":99}", File.ReadAllText(path + ".unreadable"));
    }
}
