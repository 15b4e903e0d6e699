/*
 * Drives the Home screen from the metrics snapshots that MainViewModel raises. Each snapshot
 * paints the gauges at once, then runs advice, hidden-copy evaluation, section building and name
 * disambiguation on a worker through Task.Run, and applies the result only if no later pass has
 * started meanwhile. Flags kept between passes (_rated, _learning, _canClose, _nothingToFree) let
 * the derived Show properties raise change notifications only on transitions. Row view models are
 * kept per key across passes and moved between sections rather than rebuilt. Free it now and the
 * hidden-copies close each start a new pass when they finish, and a pending Free it now request is
 * polled at the end of every applied pass.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Settings;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;

namespace FreeMyMemory.ViewModels;

/// <summary>The Home screen: how the PC is doing, the advice line, the meters, the apps
/// still open in their sections, and the Free it now button.</summary>
/// <remarks>
/// Advice runs its heavy work off the dispatcher, and is dropped when an older snapshot's
/// answer would land after a newer one's.
/// </remarks>
public sealed class HomeViewModel : ObservableObject
{
	/// <summary>
	/// Supplies snapshots, host services, confirmation and row creation; each pass reads protection
	/// and the foreground process from its Host when the pass starts.
	/// </summary>
	private readonly MainViewModel _main;
	private readonly IShell _shell;

	/// <summary>Counts advice passes, so only the newest one is applied.</summary>
	private int _version;

	/// <summary>Keeps a second Free it now window from opening over one already up, and
	/// holds a pickup that was asked for while the apps are still being analyzed.</summary>
	private readonly FreeItNowDialogGate _dialogGate;
	/// <summary>The rows that were built for each group, by key, so that a recomputation
	/// updates each one in place and moves only the ones that actually moved.</summary>
	private readonly Dictionary<string, ItemRowViewModel> _rowsByKey = new(StringComparer.Ordinal);
	private string _statusWord = "";

	/// <summary>The plain-language advice line.</summary>
	private string _hintText = "";

	private string _ringText = "";

	private string _ringSubText = "";

	/// <summary>What freeing would give back right now.</summary>
	private string _freeableText = "";

	/// <summary>
	/// Meter lines formatted in PaintMetrics on every snapshot, even when that snapshot's advice is
	/// later dropped.
	/// </summary>
	private string _cpuPill = "";
	private string _diskPill = "";

	/// <summary>
	/// Updated straight from each snapshot as it arrives, outside the versioned advice pass, so a
	/// dropped pass never holds it back.
	/// </summary>
	public VirtualPcBlock VirtualPcs { get; } = new();

	private string _hiddenCopiesText = "";
	private string? _hiddenCopiesResult;
	/// <summary>True while hidden copies are being closed, so the button cannot be pressed twice.</summary>
	private bool _closingCopies;
	/// <summary>
	/// The same instance is handed to the dialog gate, and ApplyAsync polls it after each applied
	/// pass.
	/// </summary>
	private readonly PendingFreeItNow _pendingFreeItNow = new();

	public HomeViewModel(MainViewModel main, IShell shell)
	{
		ArgumentNullException.ThrowIfNull(main);
		ArgumentNullException.ThrowIfNull(shell);
		_main = main;
		_shell = shell;
		_dialogGate = new FreeItNowDialogGate(_pendingFreeItNow);
		// CanExecute reads CanFree, which depends on _freeableBytes; ApplyAsync re-notifies the
		// command after each applied pass, because nothing else re-queries it.
		FreeItNowCommand = new AsyncRelayCommand(OpenFreeItNowAsync, () => CanFree);
		// Enabled only while the callout shows and no close is running; the ShowHiddenCopies
		// setter and CloseHiddenCopiesAsync both re-notify it.
		CloseHiddenCopiesCommand = new AsyncRelayCommand(CloseHiddenCopiesAsync, () => ShowHiddenCopies && !_closingCopies);
		// ApplyAsync is started and not awaited; its own catch logs advice failures, and its
		// version check discards a pass that a later snapshot has overtaken.
		main.SnapshotArrived += (_, s) => { VirtualPcs.Apply(s.VirtualPcs); _ = ApplyAsync(s); };
		// A change of protection is applied to the latest snapshot straight away rather
		// than at the next tick.
		main.ProtectionChanged += (_, _) => { if (main.LatestSnapshot is { } s) _ = ApplyAsync(s); };
		// The sections are built once, from the saved settings.
		var settings = main.Host.Settings;
		// One section view model per enum value, in enum order; ApplySections pairs these with the
		// built sections by position, so the two lists must line up. The save's result and error
		// are discarded.
		Sections = [.. Enum.GetValues<HomeSectionKind>().Select(kind => new HomeSectionViewModel(
			kind, HomeSections.IsOpen(settings, kind),
			open => main.Host.TrySaveSettings(HomeSections.WithOpen(main.Host.Settings, kind, open), out _)))];
		// A snapshot that arrived before this view model existed is painted now, so Home does not
		// wait for the next tick.
		var snapshot = main.LatestSnapshot;
		if (snapshot is not null)
		{
			VirtualPcs.Apply(snapshot.VirtualPcs);
			_ = ApplyAsync(snapshot);
		}
	}

	/// <summary>The Home sections, one per section kind.</summary>
	public IReadOnlyList<HomeSectionViewModel> Sections { get; }

	/// <summary>Raised when a row moves from one section to another, with the row, the
	/// section it leaves and the section it goes to.</summary>
	public event Action<ItemRowViewModel, HomeSectionViewModel, HomeSectionViewModel>? RowMoving;

	/// <summary>True once a snapshot has been seen.</summary>
	public bool HasData
	{
		get;
		private set
		{
			// IsWaiting is derived from HasData, so it is raised here too.
			if (SetProperty(ref field, value)) OnPropertyChanged(nameof(IsWaiting));
		}
	}

	/// <summary>True until the first snapshot arrives.</summary>
	public bool IsWaiting => !HasData;

	public string WaitingText => Strings.Home_Status_Waiting;

	public string StatusPrefix => Strings.Home_Status_Prefix;

	/// <summary>The status in one word.</summary>
	public string StatusWord
	{
		get => _statusWord;
		private set => SetProperty(ref _statusWord, value);
	}

	/// <summary>The colour behind the status word.</summary>
	public BadgeTone StatusTone
	{
		get;
		private set => SetProperty(ref field, value);
	}

	public string HintText
	{
		get => _hintText;
		private set => SetProperty(ref _hintText, value);
	}

	/// <summary>The ring's arc, 0–100.</summary>
	public double MemoryPercent
	{
		get;
		private set => SetProperty(ref field, value);
	}

	/// <summary>The ring's big text inside: the percent.</summary>
	public string RingText
	{
		get => _ringText;
		private set => SetProperty(ref _ringText, value);
	}

	/// <summary>The ring's small text inside: used of all, under the percent.</summary>
	public string RingSubText
	{
		get => _ringSubText;
		private set => SetProperty(ref _ringSubText, value);
	}

	public string FreeableText
	{
		get => _freeableText;
		private set => SetProperty(ref _freeableText, value);
	}

	public string? OpenAppsText
	{
		get;
		private set
		{
			if (SetProperty(ref field, value)) OnPropertyChanged(nameof(ShowOpenApps));
		}
	}

	/// <summary>True when the figures are settled and there is an open-apps line to show.</summary>
	public bool ShowOpenApps => ShowFreeable && OpenAppsText is not null;

	/// <summary>Free it now is worth pressing: something is still freeable.</summary>
	public bool CanFree => _freeableBytes > 0;

	/// <summary>The freeable figure shows only when the figures are settled and there is
	/// something to free.</summary>
	public bool ShowFreeableFigure => ShowFreeable && !_nothingToFree;

	/// <summary>Whether the nothing-to-free line shows, as decided by
	/// <see cref="HomeText.NothingToFreeShown"/>.</summary>
	public bool ShowNothingToFree => ShowFreeable && HomeText.NothingToFreeShown(_nothingToFree, _canClose, ShowHiddenCopies);

	public string NothingToFreeText => Strings.Home_Freeable_None;

	public string CpuPill
	{
		get => _cpuPill;
		private set => SetProperty(ref _cpuPill, value);
	}

	public string DiskPill
	{
		get => _diskPill;
		private set => SetProperty(ref _diskPill, value);
	}

	public string? GpuPill
	{
		get;
		private set => SetProperty(ref field, value);
	}

	/// <summary>The meters group's name.</summary>
	public string MetersLabel => Strings.Home_Meters_Label;

	public string CpuHelp => Strings.Home_Meter_Cpu_Help;

	public string DiskHelp => Strings.Home_Meter_Disk_Help;

	public string GpuHelp => Strings.Home_Meter_Gpu_Help;

	/// <summary>The callout lines for the hidden copies that were found, one per line.</summary>
	public string HiddenCopiesText
	{
		get => _hiddenCopiesText;
		private set => SetProperty(ref _hiddenCopiesText, value);
	}

	/// <summary>True while the hidden-copies callout is shown.</summary>
	public bool ShowHiddenCopies
	{
		get;
		private set
		{
			if (!SetProperty(ref field, value)) return;
			CloseHiddenCopiesCommand.NotifyCanExecuteChanged();
			OnPropertyChanged(nameof(ShowNothingToFree));
		}
	}

	/// <summary>What freeing would give back right now, in bytes; zero while still learning.</summary>
	private long _freeableBytes;

	/// <summary>True when the advice found nothing to free.</summary>
	private bool _nothingToFree;

	/// <summary>How many rows in the sections could be closed, as of the last advice pass.</summary>
	private int _canClose;

	/// <summary>The result of the last close of hidden copies.</summary>
	public string? HiddenCopiesResult
	{
		get => _hiddenCopiesResult;
		private set
		{
			if (SetProperty(ref _hiddenCopiesResult, value)) OnPropertyChanged(nameof(ShowHiddenCopiesResult));
		}
	}

	/// <summary>True when there is a recorded result to say.</summary>
	public bool ShowHiddenCopiesResult => HiddenCopiesResult is not null;

	public string CloseHiddenCopiesText => Strings.Home_HiddenCopies_Close;

	public IAsyncRelayCommand CloseHiddenCopiesCommand { get; }

	/// <summary>Opens the Free it now window for what can be freed right now.</summary>
	public IAsyncRelayCommand FreeItNowCommand { get; }

	/// <summary>True once the first advice pass has been applied.</summary>
	private bool _rated;

	/// <summary>True while the in-use tracker is still learning.</summary>
	private bool _learning;

	/// <summary>
	/// True before the first applied pass and while learning; ShowFreeable, ShowFreeableFigure,
	/// ShowNothingToFree and ShowOpenApps all depend on it, which is why ApplyAsync raises them
	/// together.
	/// </summary>
	public bool IsCheckingApps => !_rated || _learning;

	/// <summary>The freeable figures are shown only once the apps have been checked.</summary>
	public bool ShowFreeable => !IsCheckingApps;

	public string CheckingAppsText => Strings.Home_Freeable_Checking;

	/// <summary>Asks for the Free it now window, opened as soon as the advice is ready.</summary>
	public async Task OpenFreeItNowWhenReadyAsync()
	{
		// The request is recorded before the pass, so Poll at the end of that pass can open the
		// window once apps are checked and Home is on screen; with no snapshot yet, the request
		// waits for the next one.
		_pendingFreeItNow.Request(DateTime.UtcNow);
		var snapshot = _main.Host.Metrics.Latest ?? _main.LatestSnapshot;
		if (snapshot is not null) await ApplyAsync(snapshot);
	}

	/// <summary>Withdraws a pending request for the Free it now window.</summary>
	public void CancelPendingFreeItNow() => _pendingFreeItNow.Cancel();

	private void PaintMetrics(SystemMetrics s)
	{
		// Runs before the heavy work so the gauges update even when this snapshot's advice is
		// dropped. Relaxed maps to Good, Busy to Limited, and every other level to Bad.
		var level = HomeAdvisor.StatusOf(s);
		var statusPercent = HomeText.MemoryPercent(s);
		StatusWord = Text.Get(HomeText.StatusKey(level)) ?? "";
		StatusTone = level switch
		{
			PcStatus.Relaxed => BadgeTone.Good,
			PcStatus.Busy => BadgeTone.Limited,
			_ => BadgeTone.Bad,
		};
		MemoryPercent = statusPercent;
		RingText = Text.F(Strings.Home_Ring_Percent, statusPercent);
		RingSubText = Text.F(Strings.Home_Ring_UsedOfTotal, Format.Bytes(s.UsedBytes), Format.Bytes(s.TotalBytes));
		CpuPill = Text.F(Strings.Home_Pill_Cpu, Format.Percent(s.CpuPercent));
		DiskPill = Text.F(Strings.Home_Pill_Disk, Format.Percent(HomeText.DiskPercent(s)));
		// The GPU line appears only when both a text key and a GPU reading exist; a temperature of
		// 61.6 shows as 62, and a missing one as 0.
		GpuPill = HomeText.GpuPillKey(s.Gpu) is { } gpuKey && s.Gpu is { } gpu
			? Text.F(Text.Get(gpuKey) ?? "", Format.Percent(gpu.Percent), Math.Round(gpu.TempC ?? 0))
			: null;
		HasData = true;
	}

	private async Task ApplyAsync(MetricsSnapshot snapshot)
	{
		// unchecked lets the counter wrap rather than throw after int.MaxValue passes; only
		// equality with _version is tested, so wrapping does no harm.
		var version = unchecked(_version + 1);
		_version = version;
		var host = _main.Host;
		// Captured before Task.Run, so the worker sees one fixed protection level and foreground
		// process for the whole pass.
		var level = host.Protection;
		var foreground = host.Foreground.LastExternalForegroundPid;
		var sys = snapshot.System;
		PaintMetrics(sys);
		(HomeAdvice? Advice, HintChoice Hint, IReadOnlyDictionary<string, string> Hosts,
			bool Learning, IReadOnlyList<HiddenCopy> HiddenCopies,
			IReadOnlyDictionary<string, string> Locations, IReadOnlyList<HomeSection> Sections) facts;
		try
		{
			facts = await Task.Run(() =>
			{
				var advice = HomeAdvisor.Advise(snapshot, host.ItemRater.Rate, level, foreground,
					int.MaxValue, host.InUse);
				// Groups with a hidden copy are handed to the section builder, so they are
				// not listed twice.
				var hiddenCopies = host.HiddenCopies.Evaluate(snapshot);
				var sections = HomeSections.Build(advice.TopUsers,
					hiddenCopies.Select(c => c.Group.Key).ToHashSet(StringComparer.Ordinal), level);
				var canClose = HomeSections.CanCloseCount(sections);
				var learning = host.InUse.Tracker.IsLearning(snapshot.TakenUtc);
				var calloutShown = HiddenCopies.ShowsCallout(hiddenCopies, sys.TotalBytes);
				// Rows are flattened across all sections; hosts holds an entry only for rows with
				// a console host, and a key that appeared twice would make ToDictionary throw into
				// the catch below.
				var rows = sections.SelectMany(p => p.Rows).ToList();
				IReadOnlyDictionary<string, string> hosts = rows.Where(t => t.ConsoleHost is not null)
					.ToDictionary(t => t.Group.Key, t => HostName(t.ConsoleHost!));
				// Maps each group key to text that tells rows of the same display name apart; a
				// missing resource falls back to the key itself.
				var apart = SameNames.Disambiguate(
					rows.Select(t => new NameRow(t.Group.Key, HomeText.DisplayName(t),
						t.Group.TotalWindows > 0, t.Group.Root.Id.StartTimeUtc)),
					snapshot.TakenUtc, key => Text.Get(key) ?? key, host.DisplayZone);
				return (advice, HomeText.Hint(advice, sys, canClose, learning, calloutShown), hosts,
					learning, hiddenCopies, apart, sections);
			});
		}
		catch (Exception ex)
		{
			// Nothing is applied and _version stays advanced, so the previous figures remain, and
			// any older pass still running is dropped as well.
			AppLog.Error("Home advice failed", ex);
			return;
		}

		if (version != _version) return; // a newer snapshot's advice arrived meanwhile
		// The await resumes on the context the pass started on, so the property and collection
		// changes below happen there.
		HintText = Text.F(Text.Get(facts.Hint.Key) ?? "", facts.Hint.MemoryPercent, facts.Hint.AppName);
		// While learning, CanFree is held false by zeroing the bytes, yet FreeableText keeps the
		// advisor's figure; it stays hidden because ShowFreeable is false then.
		_freeableBytes = facts.Learning ? 0 : facts.Advice!.FreeableBytes;
		FreeableText = Format.Bytes(facts.Advice!.FreeableBytes);
		// Raised only when the count crosses zero.
		var canClose = HomeSections.CanCloseCount(facts.Sections);
		if ((_canClose == 0) != (canClose == 0))
		{
			_canClose = canClose;
			OnPropertyChanged(nameof(ShowNothingToFree));
		}
		// Assigned in both branches so the stored count always matches this pass; OpenAppsLine
		// below reads it.
		_canClose = canClose;
		// Flipped only when it disagrees with the new answer, so both notifications fire on
		// transitions only.
		if (_nothingToFree != HomeText.NothingToFree(facts.Advice.FreeableBytes))
		{
			_nothingToFree = !_nothingToFree;
			OnPropertyChanged(nameof(ShowFreeableFigure));
			OnPropertyChanged(nameof(ShowNothingToFree));
		}

		var openApps = HomeText.OpenAppsLine(facts.Advice, sys, HiddenCopies.ShowsCallout(facts.HiddenCopies, sys.TotalBytes), _canClose, facts.Learning);
		// A null line hides the open-apps text through ShowOpenApps; otherwise the key is filled
		// with the formatted byte count.
		OpenAppsText = openApps is { } l ? Text.F(Text.Get(l.Key) ?? "", Format.Bytes(l.Bytes)) : null;
		OnPropertyChanged(nameof(CanFree));
		FreeItNowCommand.NotifyCanExecuteChanged();
		// Callout and rows are applied before the first-pass notifications, so when ShowFreeable
		// turns true everything it reveals is already in place.
		ApplyHiddenCopies(facts.HiddenCopies, sys);
		ApplySections(facts.Sections, facts.Hosts, facts.Locations);
		// Raised on the first pass and whenever the learning state changes.
		if (!_rated || _learning != facts.Learning)
		{
			_rated = true;
			_learning = facts.Learning;
			OnPropertyChanged(nameof(IsCheckingApps));
			OnPropertyChanged(nameof(ShowFreeable));
			OnPropertyChanged(nameof(ShowFreeableFigure));
			OnPropertyChanged(nameof(ShowNothingToFree));
			OnPropertyChanged(nameof(ShowOpenApps));
		}

		// Polled only after all state above is applied, so a window opens against settled figures;
		// OpenFreeItNowAsync is started without awaiting.
		if (_pendingFreeItNow.Poll(!IsCheckingApps, _main.IsHomeOnScreen, DateTime.UtcNow))
			_ = OpenFreeItNowAsync();
	}

	/// <summary>The display name of the console host a row runs in.</summary>
	private string HostName(ProcessSample hostProcess) => DisplayNames.Default.For(
		_main.Host.Catalog.FindProcess(hostProcess.ExeName), hostProcess.Path, hostProcess.ExeName);

	/// <summary>Asks whether the group is in use, against the latest snapshot.</summary>
	private bool IsInUseNow(AppGroup group)
	{
		var host = _main.Host;
		// Falls back to the main view model's last snapshot when the metrics source has none; also
		// given to new rows and to the Free it now session as their in-use check.
		return host.InUse.IsInUseNow(group, host.Metrics.Latest ?? _main.LatestSnapshot);
	}

	/// <summary>Shows the hidden-copies callout when it is worth showing; a fresh callout
	/// clears an older result unless a close is still running.</summary>
	private void ApplyHiddenCopies(IReadOnlyList<HiddenCopy> copies, SystemMetrics sys)
	{
		// The text is rebuilt only while the callout shows; when it hides, the old text is kept
		// but not shown.
		var show = HiddenCopies.ShowsCallout(copies, sys.TotalBytes);
		if (show)
		{
			HiddenCopiesText = string.Join(Environment.NewLine, HiddenCopies.Totals(copies).Select(b =>
			{
				var (key, args) = HiddenCopyText.CalloutLine(b);
				return Text.F(Text.Get(key) ?? "", args);
			}));
			// Tested before ShowHiddenCopies is updated below, so !ShowHiddenCopies still means
			// the callout was hidden before this pass.
			if (!ShowHiddenCopies && !_closingCopies) HiddenCopiesResult = null;
		}
		ShowHiddenCopies = show;
	}

	private async Task CloseHiddenCopiesAsync()
	{
		var host = _main.Host;
		var snapshot = host.Metrics.Latest ?? _main.LatestSnapshot;
		// With no snapshot at all, the command ends without a word.
		if (snapshot is null) return;
		List<HiddenCopy> closable;
		try
		{
			// Copies are evaluated afresh and only closable ones kept, so the confirmation names
			// exactly what will be closed.
			closable = await Task.Run(() => host.HiddenCopies.Evaluate(snapshot).Where(c => c.Closable).ToList());
		}
		catch (Exception ex)
		{
			AppLog.Error("Hidden copies: listing failed", ex);
			return;
		}
		var totals = HiddenCopies.Totals(closable);
		// Nothing closable returns before any confirmation is asked.
		if (totals.Count == 0) return;
		var items = string.Join(Strings.Home_HiddenCopies_ConfirmAnd, totals.Select(b =>
		{
			var (key, args) = HiddenCopyText.ConfirmItem(b);
			return Text.F(Text.Get(key) ?? "", args);
		}));
		// Declining leaves every state untouched.
		if (!await _main.ConfirmAsync(Text.F(Text.Get(HiddenCopyText.ConfirmKey(closable)) ?? "", items))) return;
		// The flag is set and the command re-queried before the await, so the button stays
		// disabled for the whole close; the finally undoes both even on failure.
		_closingCopies = true;
		CloseHiddenCopiesCommand.NotifyCanExecuteChanged();
		HiddenCopiesResult = Strings.Status_Working;
		try
		{
			var tally = await HiddenCopyCloser.CloseAllAsync(closable, host.CloseHiddenCopyAsync);
			// Result gives key and argument pairs built from the tally; each is formatted, and
			// they are joined with spaces.
			HiddenCopiesResult = string.Join(" ",
				HiddenCopyText.Result(tally.Closed, tally.FreedBytes, tally.InUse, tally.Changed, tally.Failed)
					.Select(p => Text.F(Text.Get(p.Key) ?? "", p.Args)));
		}
		catch (Exception ex)
		{
			AppLog.Error("Hidden copies: closing failed", ex);
			HiddenCopiesResult = Text.F(Strings.Status_Failed, ex.Message);
		}
		finally
		{
			_closingCopies = false;
			CloseHiddenCopiesCommand.NotifyCanExecuteChanged();
		}
		// A new pass, not awaited, so the callout, freeable figure and rows reflect what was
		// closed.
		var latest = host.Metrics.Latest ?? _main.LatestSnapshot;
		if (latest is not null) _ = ApplyAsync(latest);
	}

	private async Task OpenFreeItNowAsync()
	{
		// A refusal does nothing; after a successful TryOpen, every path, including the early
		// returns, reaches Closed in the finally.
		if (!_dialogGate.TryOpen()) return;
		try
		{
			var host = _main.Host;
			var snapshot = host.Metrics.Latest ?? _main.LatestSnapshot;
			if (snapshot is null) return;
			var level = host.Protection;
			var foreground = host.Foreground.LastExternalForegroundPid;
			HomeAdvice freeable;
			try
			{
				// Off the dispatcher; the display names are worked out here too.
				freeable = await Task.Run(() =>
				{
					// Advice is recomputed from the latest snapshot rather than taken from the
					// Home pass, so the window lists what is freeable at the moment it opens.
					var advice = HomeAdvisor.Advise(snapshot,
						host.ItemRater.Rate, level, foreground, 0, host.InUse);
					foreach (var tile in advice.FreeableGroups) HomeText.DisplayName(tile);
					return advice;
				});
			}
			catch (Exception ex)
			{
				AppLog.Error("Free it now: advice failed", ex);
				return;
			}
			// Protection is passed both as its value at opening and as a delegate that reads it
			// live.
			_shell.ShowFreeItNow(new FreeItNowViewModel(
				new FreeItNowSession(freeable.FreeableGroups, host.ItemRater.Rate, () => host.Protection,
					host.Actions.CloseAsync, host.Actions.StopTreeAsync, host.ReadUsedBytesAsync,
					TimeSpan.FromSeconds(2), null, IsInUseNow),
				level, _main));
		}
		finally
		{
			_dialogGate.Closed();
		}
		// Reached only once the window has been shown; the early returns inside the try leave the
		// method after the finally.
		if (_main.LatestSnapshot is { } repaint) _ = ApplyAsync(repaint);
	}

	private void ApplySections(IReadOnlyList<HomeSection> sections,
		IReadOnlyDictionary<string, string> hosts, IReadOnlyDictionary<string, string> apart)
	{
		// Maps each group key to the section view model it now belongs in, by position; a key
		// found in two sections ends up in the later one.
		var sectionOf = new Dictionary<string, HomeSectionViewModel>(StringComparer.Ordinal);
		for (var i = 0; i < sections.Count; i++)
			foreach (var tile in sections[i].Rows) sectionOf[tile.Group.Key] = Sections[i];
		// Rows that are no longer anywhere are taken out before the insert loop, that
		// looks back.
		foreach (var section in Sections)
			for (var i = section.Rows.Count - 1; i >= 0; i--)
			{
				// Walks backwards so RemoveAt does not shift rows still to be visited. A row now
				// in another section raises RowMoving and keeps its _rowsByKey entry for reuse
				// below; a row gone from every section loses its entry.
				var row = section.Rows[i];
				if (sectionOf.TryGetValue(row.Key, out var placed) && ReferenceEquals(placed, section)) continue;
				if (placed is not null)
				{
					// A failing handler is logged, and the row is removed anyway.
					try { RowMoving?.Invoke(row, section, placed); }
					catch (Exception ex) { AppLog.Error("Home: keeping focus on a moved row failed", ex); }
				}
				else _rowsByKey.Remove(row.Key);
				section.Rows.RemoveAt(i);
			}

		for (var i = 0; i < sections.Count; i++)
		{
			var section = Sections[i];
			section.Apply(sections[i]);
			var tiles = sections[i].Rows;
			for (var n = 0; n < tiles.Count; n++)
			{
				var tile = tiles[n];
				// Rebuilt from the tile on every pass; its Key is used for _rowsByKey and for the
				// hosts and apart lookups.
				RowSubject subject = new AppGroupSubject(tile.Group, IsBackground: tile.Group.TotalWindows == 0);
				if (_rowsByKey.TryGetValue(subject.Key, out var group))
				{
					// UpdateAsync is not awaited.
					group.UpdateAsync(subject);
					// Positions 0 to n-1 are already filled by this loop, so putting the row at n
					// keeps the order. Example: rows [B, A] and tiles [A, B]; A is found at 1 and
					// moved to 0, giving [A, B], and B is already at 1.
					var from = section.Rows.IndexOf(group);
					if (from < 0) section.Rows.Insert(n, group);
					else if (from != n) section.Rows.Move(from, n);
				}
				else
				{
					// The in-use check is set before the row is inserted, so it is there when the
					// row first shows.
					group = _main.CreateRow(subject);
					group.InUseCheck = IsInUseNow;
					_rowsByKey[subject.Key] = group;
					section.Rows.Insert(n, group);
				}
				// These flags are copied from the tile on every pass, for reused rows as well as
				// new ones.
				group.IsInUse = tile.IsInUse;
				group.IsBusyUnused = tile.BusyUnused;
				group.InformationOnly = tile.CloseItYourself;
				// The row's second name: the console host it runs in, and what tells rows of
				// the same name apart.
				var context = hosts.TryGetValue(subject.Key, out var hostName)
					? Text.F(Strings.Row_ConsoleHost, hostName) : null;
				if (apart.TryGetValue(subject.Key, out var place))
					context = context is null ? place : context + " · " + place;
				group.LiveContext = context;
			}
		}
	}
}
