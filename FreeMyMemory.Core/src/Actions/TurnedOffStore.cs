using System;
using System.Collections.Generic;
using System.Text.Json;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Actions;

/// <summary>
/// One recorded "turn off" action — enough to know what we changed and how to put it back.
/// </summary>
/// <remarks>
/// <c>OriginalStartType</c> is meaningful for services; <c>OriginalEnabled</c> for startup
/// entries. Both are nullable, so a record carries only the value that applies to its kind.
/// </remarks>
public sealed record TurnedOffRecord(
    string ItemId,
    ItemKind Kind,
    string DisplayName,
    DateTime TurnedOffUtc,
    ServiceStartType? OriginalStartType,
    bool? OriginalEnabled,
    string? UserSid);

/// <summary>
/// On-disk shape: a versioned wrapper so we can evolve the schema without guessing.
/// </summary>
internal sealed record TurnedOffFile(int Version, List<TurnedOffRecord> Records);

/// <summary>
/// The undo store: records without a UserSid live in the machine file, the others in the user
/// file. Load reads both under the cross-process lock (a lock file beside the machine file);
/// Upsert and Remove change memory and TrySave writes back the file they touched. The in-memory
/// form (<see cref="InMemory"/>) has no file and an in-process lock.
/// </summary>
public sealed class TurnedOffStore
{
    private const string ServicePrefix = "Service|";

    /// <summary>The machine-wide records: <c>&lt;ProgramData&gt;\FreeMyMemory\turned-off.json</c>.</summary>
    public static string DefaultMachineFile { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FreeMyMemory", "turned-off.json");

    /// <summary>This account's records: <c>&lt;LocalAppData&gt;\FreeMyMemory\turned-off.json</c>.</summary>
    public static string DefaultUserFile { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeMyMemory", "turned-off.json");

    /// <summary>Both null for the in-memory form.</summary>
    private readonly string? _machineFile, _userFile;
    /// <summary>The in-memory form's lock; null for the files.</summary>
    private readonly SemaphoreSlim? _memoryLock;
    private readonly object _gate = new();
    private List<TurnedOffRecord> _records;
    private bool _machineDirty, _userDirty;

    /// <summary>A store over the two JSON files; <paramref name="currentUserSid"/> is the account whose list this is.</summary>
    public TurnedOffStore(string machineFile, string userFile, string currentUserSid)
    {
        _machineFile = machineFile;
        _userFile = userFile;
        CurrentUserSid = currentUserSid;
        _records = [];
    }

    private TurnedOffStore(IEnumerable<TurnedOffRecord> records, string currentUserSid)
    {
        _records = records.ToList();
        CurrentUserSid = currentUserSid;
        _memoryLock = new SemaphoreSlim(1, 1);
    }

    /// <summary>A store that lives in memory only, seeded with <paramref name="records"/> (the demo's).</summary>
    public static TurnedOffStore InMemory(IEnumerable<TurnedOffRecord> records, string currentUserSid) => new(records, currentUserSid);

    /// <summary>The account whose per-user records this store keeps.</summary>
    public string CurrentUserSid { get; }

    /// <summary>The record id of a service.</summary>
    public static string ServiceItemId(string name) => ServicePrefix + name;

    /// <summary>The service name in a service record id; null for a startup id.</summary>
    public static string? ServiceNameOf(string itemId) =>
        itemId.StartsWith(ServicePrefix, StringComparison.Ordinal) ? itemId[ServicePrefix.Length..] : null;

    /// <summary>The record id of a startup entry: <c>sid|id</c> for a per-user entry when a sid is given, else the entry id.</summary>
    public static string StartupItemId(StartupEntry e, string sid) =>
        e.Scope == StartupScope.PerUser && !string.IsNullOrEmpty(sid) ? sid + "|" + e.Id : e.Id;

    /// <summary>Reads the records afresh into memory (call under the lock) and returns a copy.</summary>
    public IReadOnlyList<TurnedOffRecord> Load()
    {
        lock (_gate)
        {
            if (_machineFile is not null)
            {
                _records = [.. Read(_machineFile), .. Read(_userFile!)];
                _machineDirty = _userDirty = false;
            }
            return _records.ToList();
        }
    }

    /// <summary>The records as stored, read without the lock and without touching memory.</summary>
    public IReadOnlyList<TurnedOffRecord> Peek()
    {
        if (_machineFile is null) lock (_gate) return _records.ToList();
        return [.. Read(_machineFile), .. Read(_userFile!)];
    }

    /// <summary>Adds the record, or replaces the one with its ItemId.</summary>
    public void Upsert(TurnedOffRecord record)
    {
        lock (_gate)
        {
            var i = _records.FindIndex(r => r.ItemId == record.ItemId);
            if (i < 0) _records.Add(record);
            else { MarkDirty(_records[i]); _records[i] = record; }
            MarkDirty(record);
        }
    }

    /// <summary>Drops the record with this ItemId.</summary>
    public void Remove(string itemId)
    {
        lock (_gate)
        {
            foreach (var r in _records.Where(r => r.ItemId == itemId)) MarkDirty(r);
            _records.RemoveAll(r => r.ItemId == itemId);
        }
    }

    /// <summary>Writes the changed files; false with the error when one can't be written.</summary>
    public bool TrySave(out string? error)
    {
        error = null;
        if (_machineFile is null) return true;
        lock (_gate)
        {
            try
            {
                if (_machineDirty) Write(_machineFile, _records.Where(r => r.UserSid is null));
                _machineDirty = false;
                if (_userDirty) Write(_userFile!, _records.Where(r => r.UserSid is not null));
                _userDirty = false;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Takes the cross-process lock, waiting up to <paramref name="timeout"/>; null when another
    /// holds it that long. The handle may be disposed on any thread.
    /// </summary>
    public async Task<IDisposable?> AcquireLockAsync(TimeSpan timeout)
    {
        if (_memoryLock is not null)
        {
            return await _memoryLock.WaitAsync(timeout).ConfigureAwait(false) ? new HeldSemaphore(_memoryLock) : null;
        }
        var path = _machineFile + ".lock";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            // Held open unshared; closing it deletes the file, so any account can take it next.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow >= deadline) return null;
                await Task.Delay(50).ConfigureAwait(false);
            }
        }
    }

    private void MarkDirty(TurnedOffRecord r)
    {
        if (r.UserSid is null) _machineDirty = true; else _userDirty = true;
    }

    private static List<TurnedOffRecord> Read(string path)
    {
        if (!File.Exists(path)) return [];
        var file = JsonSerializer.Deserialize(File.ReadAllBytes(path), TurnedOffJsonContext.Default.TurnedOffFile);
        return file?.Records ?? [];
    }

    /// <summary>Written to a temporary file first and moved over, so a reader never sees half a file.</summary>
    private static void Write(string path, IEnumerable<TurnedOffRecord> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new TurnedOffFile(1, records.ToList()), TurnedOffJsonContext.Default.TurnedOffFile));
        File.Move(temp, path, overwrite: true);
    }

    private sealed class HeldSemaphore(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) semaphore.Release();
        }
    }
}
