/*
 * Tests of the foundation every row and page runs through: the embedded catalog, the rating of
 * live items, the protection matrix behind each row's permissions, the settings file and the
 * display texts.
 */
using System.Globalization;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Paths;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Core.Startup;

namespace FreeMyMemory.Core.Tests;

public class FoundationTests
{
    private static readonly Catalog Known = Catalog.LoadEmbedded();

    private sealed class NoSignatures : ISignatureChecker
    {
        public bool IsMicrosoftSigned(string path) => false;
    }

    [Fact]
    public void EmbeddedCatalogFindsProcessesAndServices()
    {
        Assert.Equal(Rating.Safe, Known.FindProcess("MSEDGE.EXE")?.Rating);
        Assert.Equal(Rating.Locked, Known.FindProcess("csrss.exe")?.Rating);
        Assert.Equal(ServiceStartType.Manual, Known.FindService("wuauserv")?.DefaultStartType);
        Assert.Null(Known.FindService("svchost.exe"));
        Assert.All(Known.Entries, e => Assert.True((e.MemoryTip?.Length ?? 0) <= CatalogEntry.MaxMemoryTipLength, e.Id));
    }

    [Fact]
    public void ItemRaterRatesLiveItems()
    {
        IReadOnlyList<ServiceInfo> services = [new("AudioSrv", "Windows Audio", null, ServiceStartType.Automatic, true, 11, null)];
        var rater = new ItemRater(new Rater(Known), new NoSignatures(),
            () => new Dictionary<int, int> { [20] = 1 }, () => services).Snapshot();
        ProcessSample P(int pid, string exe, bool critical = false) =>
            new(new ProcessIdentity(pid, DateTime.UnixEpoch), 4, exe, "", 1, 1, 0, 0, 0, 0, 1, critical);

        Assert.Equal(Rating.Locked, rater.Rate(P(10, "Unlisted.exe", critical: true)).Rating);
        Assert.Equal(Rating.Essential, rater.Rate(P(11, "Unlisted.exe")).Rating);   // hosts Windows Audio
        Assert.Equal(Rating.Unknown, rater.Rate(P(12, "Unlisted.exe")).Rating);
        Assert.Equal(Rating.Safe, rater.Rate(P(20, "Unlisted.exe")).Rating);        // has a window
        var self = rater.Rate(P(Environment.ProcessId, "msedge.exe"));
        Assert.True(self.IsSelf);
        Assert.Equal(Rating.Locked, self.Rating);

        StartupEntry Entry(string exe, string? payload) =>
            new("RunKeyUser|x", StartupSource.RunKeyUser, "x", exe, exe, null, true, null, StartupScope.PerUser, payload);
        Assert.Equal(Rating.Unknown, rater.Rate(Entry("rundll32.exe", null)).Rating);
        Assert.Equal("Spotify", rater.Rate(Entry("rundll32.exe", @"C:\Users\u\Spotify.exe")).Entry?.Name);
        Assert.Equal(Rating.Optional, rater.Rate(Entry(@"C:\Tools\tool.exe", null)).Rating);
    }

    [Fact]
    public void CatalogEntryOutsideItsFolderIsUnknownWithAWarning()
    {
        var catalog = Catalog.Parse("""
            {"version":1,"entries":[{"id":"a","kind":"Process","match":["App.exe"],"expectedDir":"C:\\Apps","name":"App",
             "description":"","category":"","rating":"Safe","consequence":"","icon":"app"}]}
            """);
        var rater = new Rater(catalog);
        RatingInput At(string path) => new(ItemKind.Process, "app.exe", path, false, false, false, false);

        Assert.Equal(Rating.Safe, rater.Rate(At(@"c:\apps\v2\APP.exe")).Rating);
        var moved = rater.Rate(At(@"C:\Users\u\Downloads\app.exe"));
        Assert.Equal(Rating.Unknown, moved.Rating);
        Assert.Null(moved.Entry);
        Assert.NotNull(moved.MismatchReason);
    }

    [Theory]
    [InlineData(ProtectionLevel.Novice)]
    [InlineData(ProtectionLevel.Basic)]
    [InlineData(ProtectionLevel.Expert)]
    public void RowPermissionsFollowTheMatrixAtEachLevel(ProtectionLevel level)
    {
        foreach (var r in Enum.GetValues<Rating>())
        {
            Assert.Equal(ProtectionPolicy.MinLevelToStop(r) is { } s && level >= s, ProtectionPolicy.CanStopNow(r, level));
            Assert.Equal(ProtectionPolicy.MinLevelToKeepOff(r) is { } k && level >= k, ProtectionPolicy.CanKeepOff(r, level));
        }
        var safe = RowPolicy.Permissions(Rating.Safe, level, ItemKind.AppGroup);
        Assert.True(safe.CanStopNow);
        Assert.False(safe.CanKeepOff);   // only services and startup entries are kept off

        var optional = RowPolicy.Permissions(Rating.Optional, level, ItemKind.Startup);
        Assert.False(optional.CanStopNow);
        Assert.Equal(level >= ProtectionLevel.Basic, optional.CanKeepOff);
        Assert.Equal(level >= ProtectionLevel.Basic ? BlockReason.None : BlockReason.NeedsLevel, optional.Reason);

        var unknown = RowPolicy.Permissions(Rating.Unknown, level, ItemKind.Process);
        Assert.Equal(level == ProtectionLevel.Expert, unknown.CanStopNow);
        Assert.Equal(level == ProtectionLevel.Expert ? null : ProtectionLevel.Expert, unknown.NeededLevel);

        var essential = RowPolicy.Permissions(Rating.Essential, level, ItemKind.Service);
        Assert.Equal(level == ProtectionLevel.Expert, essential.CanStopNow);
        Assert.False(essential.CanKeepOff);
        Assert.Equal((BlockReason.NeverKeepOff, (ProtectionLevel?)null), (essential.KeepOffReason, essential.KeepOffNeededLevel));

        var locked = RowPolicy.Permissions(Rating.Locked, level, ItemKind.Service);
        Assert.False(locked.CanStopNow || locked.CanKeepOff);
        Assert.Equal((BlockReason.WindowsNeedsIt, (ProtectionLevel?)null, true), (locked.Reason, locked.NeededLevel, locked.Dimmed));
        Assert.Equal(BlockReason.WindowsNeedsIt, locked.KeepOffReason);
    }

    [Fact]
    public void ConfirmationAndRestorePointFollowTheRating()
    {
        Assert.False(ProtectionPolicy.NeedsConfirmation(Rating.Safe));
        Assert.True(ProtectionPolicy.NeedsConfirmation(Rating.Optional));
        Assert.False(ProtectionPolicy.NeedsRestorePoint(Rating.Optional, ItemKind.Service));
        Assert.True(ProtectionPolicy.NeedsRestorePoint(Rating.Feature, ItemKind.Service));
        Assert.False(ProtectionPolicy.NeedsRestorePoint(Rating.Feature, ItemKind.Startup));
    }

    [Fact]
    public void SettingsSurviveASaveAndAreMendedOnLoad()
    {
        var root = Directory.CreateTempSubdirectory("fmm-settings-").FullName;
        try
        {
            var exeDir = Directory.CreateDirectory(Path.Combine(root, "exe")).FullName;
            var store = new SettingsStore(exeDir, Path.Combine(root, "appdata"));
            Assert.Equal(new AppSettings(), store.Load());   // no file yet

            var mine = new AppSettings() with { Theme = ThemeMode.Light, Protection = ProtectionLevel.Expert, RefreshMs = 2000 };
            store.Save(mine);
            Assert.StartsWith(Path.Combine(root, "appdata"), store.ResolvePath());
            Assert.Equal(mine, store.Load());

            // A file beside the exe wins, and its out-of-range values are mended.
            File.WriteAllText(Path.Combine(exeDir, SettingsStore.FileName),
                """{ "protection": 7, "refreshMs": 750, "alertMemoryPercent": 30, "alertSustainSeconds": 900, "hotkey": " " }""");
            var mended = store.Load();
            Assert.Equal((ProtectionLevel.Novice, 1000, 50, 600, AppSettings.DefaultHotkey),
                (mended.Protection, mended.RefreshMs, mended.AlertMemoryPercent, mended.AlertSustainSeconds, mended.Hotkey));

            File.WriteAllText(store.ResolvePath(), "{ not json");
            Assert.Equal(new AppSettings(), store.Load());
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void FormatTextsCarryTheirUnits()
    {
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("0 B", Format.Bytes(-5));
            Assert.Equal("512 MB", Format.Bytes(512L << 20));
            Assert.Equal("2.5 GB", Format.Bytes(5L << 29));
            Assert.Equal("45%", Format.Percent(45.4));
            Assert.Equal("0.3%", Format.Percent(0.31));
            Assert.Equal("1 MB/s", Format.Rate(1048576.2));
            Assert.Equal("45 s", Format.Duration(TimeSpan.FromSeconds(45)));
            Assert.Equal("2 h 5 min", Format.Duration(new TimeSpan(2, 5, 30)));
            Assert.Equal("3 d", Format.Duration(TimeSpan.FromDays(3)));
            var now = new DateTime(2026, 1, 2, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal("5 min ago", Format.Ago(now.AddMinutes(-5), now));
            Assert.Equal("0 s ago", Format.Ago(now.AddMinutes(1), now));
            Assert.Equal("Automatic (delayed start)", Format.StartType(ServiceStartType.AutomaticDelayed));
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void PathsCompareByWindowsRules()
    {
        Assert.True(PathNormalizer.Same(@"C:\Apps\.\x\..\Tool.EXE", "\"c:/apps//tool.exe\""));
        Assert.False(PathNormalizer.Same(@"C:\Apps\tool.exe", @"D:\Apps\tool.exe"));
        Assert.Equal("tool.exe", PathNormalizer.FileName("\"C:\\Program Files\\tool.exe\" "));
    }
}
