/*
 * The undo store on temporary files: its ids, the split between the machine and the user file,
 * a failed save, and the cross-process lock held and released from another thread.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Tests;

public sealed class TurnedOffStoreTests : IDisposable
{
    private const string Sid = "S-1-5-21-1-2-3-1001";
    /// <summary>
    /// Each test instance gets its own temp folder, which Dispose removes with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fmm-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The machine file, the user file and the SID; the machine and user folders don't exist until
    /// a save.
    /// </summary>
    private TurnedOffStore Store() => new(Path.Combine(_dir, "machine", "turned-off.json"), Path.Combine(_dir, "user", "turned-off.json"), Sid);

    [Fact]
    public void Ids_tell_services_from_startup_entries()
    {
        // A per-user Run-key entry and an all-users copy made from it with `with`.
        var perUser = new StartupEntry("RunKeyUser|App", StartupSource.RunKeyUser, "App", "app.exe", null, null, true, null, StartupScope.PerUser);
        var machine = perUser with { Id = "RunKeyMachine|App", Source = StartupSource.RunKeyMachine, Scope = StartupScope.AllUsers };

        // A service id gives back its service name. Startup ids carry the SID prefix only for
        // per-user entries with a non-empty SID. A startup id never yields a service name.
        Assert.Equal("Spooler", TurnedOffStore.ServiceNameOf(TurnedOffStore.ServiceItemId("Spooler")));
        Assert.Equal(Sid + "|RunKeyUser|App", TurnedOffStore.StartupItemId(perUser, Sid));
        Assert.Equal("RunKeyUser|App", TurnedOffStore.StartupItemId(perUser, ""));
        Assert.Equal("RunKeyMachine|App", TurnedOffStore.StartupItemId(machine, Sid));
        Assert.Null(TurnedOffStore.ServiceNameOf(TurnedOffStore.StartupItemId(perUser, Sid)));
        Assert.Null(TurnedOffStore.ServiceNameOf("RunKeyMachine|App"));
    }

    [Fact]
    public void Records_are_saved_to_their_own_file_and_load_back()
    {
        var service = new TurnedOffRecord(TurnedOffStore.ServiceItemId("Fax"), ItemKind.Service, "Fax", DateTime.UtcNow, ServiceStartType.Manual, null, null);
        var startup = new TurnedOffRecord(Sid + "|RunKeyUser|App", ItemKind.Startup, "App", DateTime.UtcNow, null, true, Sid);
        var store = Store();
        store.Load();
        store.Upsert(service);
        store.Upsert(startup);
        Assert.True(store.TrySave(out _));

        var again = Store();
        // A fresh store loads both records in order, and the service record is written only to the
        // machine file.
        Assert.Equal([service, startup], again.Load());
        Assert.Contains("Fax", File.ReadAllText(Path.Combine(_dir, "machine", "turned-off.json")));
        Assert.DoesNotContain("Fax", File.ReadAllText(Path.Combine(_dir, "user", "turned-off.json")));

        // After a remove and save, a new store's Peek sees only the startup record.
        again.Remove(service.ItemId);
        Assert.True(again.TrySave(out _));
        Assert.Equal([startup], Store().Peek());
    }

    [Fact]
    public void A_save_that_cannot_write_reports_the_error()
    {
        // A file named "machine" stands where the machine folder must be created, so the save has
        // to fail and report error text.
        File.WriteAllText(Path.Combine(_dir, "machine"), "a file where the folder should be");
        var store = Store();
        store.Upsert(new TurnedOffRecord(TurnedOffStore.ServiceItemId("Fax"), ItemKind.Service, "Fax", DateTime.UtcNow, ServiceStartType.Manual, null, null));

        Assert.False(store.TrySave(out var error));
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public async Task The_lock_is_exclusive_until_released_from_another_thread()
    {
        // While the first lock is held, another store gives up after 100 ms and returns null.
        var held = await Store().AcquireLockAsync(TimeSpan.FromSeconds(1));
        Assert.NotNull(held);
        Assert.Null(await Store().AcquireLockAsync(TimeSpan.FromMilliseconds(100)));

        // Disposing on a thread-pool thread, not the acquiring one, must still free the lock for
        // the next store.
        await Task.Run(() => held.Dispose());
        using var next = await Store().AcquireLockAsync(TimeSpan.FromSeconds(1));
        Assert.NotNull(next);
    }
}
