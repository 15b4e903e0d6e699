/*
 * Wraps each kind of listed item (a running process sample, a service, a startup entry, an Other
 * Tools item and a turned-off record) in a record derived from RowSubject, so a row can ask any of
 * them for its kind, key, name, description, file path and safety rating in the same way. The two
 * mixed records prefer the service over the startup entry. They borrow file-path handling by
 * building a temporary ServiceSubject or StartupSubject, and give no rating when neither live item
 * is present.
 */
using System.IO;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.ViewModels;

public sealed record ProcessSubject(ProcessSample Sample) : RowSubject
{
    public override ItemKind Kind => ItemKind.Process;
    /// <summary>
    /// The start time is part of the key, so a reused PID still gets a new key: pid 1234 with start
    /// ticks 5 gives "1234@5".
    /// </summary>
    public override string Key => $"{Sample.Id.Pid}@{Sample.Id.StartTimeUtc.Ticks}";
    /// <summary>
    /// Built with no catalog entry and without reading the file; NameFor lets a caller supply both.
    /// </summary>
    public override string DefaultName => NameFor(null, readFile: false);
    public override string? DefaultDescription => null;
    public override string? FilePath => CleanPath(Sample.Path);
    /// <summary>
    /// Falls back to the exe name only when the base gives null.
    /// </summary>
    public override string SearchName => base.SearchName ?? Sample.ExeName;
    public override string ExeName => Sample.ExeName;
    public override RatedItem Rate(ItemRater rater) => rater.Rate(Sample);
    public override string NameFor(CatalogEntry? entry, bool readFile)
        => ProcessName(entry, Sample.Path, Sample.ExeName, readFile);
}

public sealed record ServiceSubject(ServiceInfo Service) : RowSubject
{
    public override ItemKind Kind => ItemKind.Service;
    public override string Key => TurnedOffStore.ServiceItemId(Service.Name);
    public override string DefaultName => Service.DisplayName;
    public override string? DefaultDescription => Service.Description;
    /// <summary>
    /// The image path is parsed as a command line and only its file part is kept before cleaning.
    /// </summary>
    public override string? FilePath => CleanPath(StartupCommand.Parse(Service.ImagePath).exe);
    public override RatedItem Rate(ItemRater rater) => rater.Rate(Service);
}

public sealed record StartupSubject(StartupEntry Entry) : RowSubject
{
    public override ItemKind Kind => ItemKind.Startup;
    public override string Key => Entry.Id;
    public override string DefaultName => Entry.Name;
    public override string? DefaultDescription => null;
    // For a launcher we show *what it launches* rather than the launcher itself.
    public override string? FilePath => CleanPath(Entry.LauncherPayload ?? Entry.ExePath);
    /// <summary>
    /// Quotes are trimmed before taking the file name, so "\"C:\\A\\b.exe\"" gives b.exe; with no
    /// exe path this stays null.
    /// </summary>
    public override string SearchName => base.SearchName ?? (Entry.ExePath is { } exe ? Path.GetFileName(exe.Trim('"')) : null);
    public override RatedItem Rate(ItemRater rater) => rater.Rate(Entry);
}

/// <summary>
/// One row of Other Tools: a startup entry or a service, which may be blocked and may carry a confirmation message.
/// </summary>
public sealed record OtherToolsSubject(
    string ItemId,
    StartupEntry? Startup,
    ServiceInfo? Service,
    bool Blocked,
    string? ConfirmMessage) : RowSubject
{
    /// <summary>
    /// When both are set, the row counts as a service.
    /// </summary>
    public override ItemKind Kind => Service is not null ? ItemKind.Service : ItemKind.Startup;
    public override string Key => ItemId;
    /// <summary>
    /// With neither a startup entry nor a service, the item id is shown as the name.
    /// </summary>
    public override string DefaultName => Service?.DisplayName ?? Startup?.Name ?? ItemId;
    public override string? DefaultDescription => Service?.Description;
    public override string? FilePath => Service is { } s ? new ServiceSubject(s).FilePath
                                       : Startup is { } st ? new StartupSubject(st).FilePath
                                       : null;
    /// <summary>
    /// Null when neither is present, so such a row carries no rating.
    /// </summary>
    public override RatedItem? Rate(ItemRater rater)
        => Service is { } s ? rater.Rate(s) : Startup is { } st ? rater.Rate(st) : null;
}

/// <summary>
/// One row of the list of things that were turned off, together with the live service or startup entry when
/// there is one.
/// </summary>
public sealed record TurnedOffSubject(
    TurnedOffRecord Record,
    ServiceInfo? LiveService = null,
    StartupEntry? LiveStartup = null,
    bool CanTurnOn = true) : RowSubject
{
    public override ItemKind Kind => Record.Kind;
    public override string Key => Record.ItemId;
    public override string DefaultName => Record.DisplayName;
    /// <summary>
    /// For a startup entry, the publisher stands in as the description.
    /// </summary>
    public override string? DefaultDescription => LiveService?.Description ?? LiveStartup?.Publisher;
    public override string? FilePath => LiveService is { } s ? new ServiceSubject(s).FilePath
                                       : LiveStartup is { } st ? new StartupSubject(st).FilePath
                                       : null;
    public override RatedItem? Rate(ItemRater rater)
        => LiveService is { } s ? rater.Rate(s) : LiveStartup is { } st ? rater.Rate(st) : null;
}
