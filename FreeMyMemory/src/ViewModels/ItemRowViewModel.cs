/*
 * One list row's view model. It holds the current subject (an app group, process, service, startup
 * entry, turned-off item, other-tools item or hidden copy) and rates it on a worker thread through
 * the rater. From that rating and the host's protection level it sets the name, description, live
 * figures, badge and lock reason. Which verbs the row offers is kept in one snapshot, rebuilt from
 * the row's facts whenever the subject, rating or a flag changes, and every bound Show property
 * and command reads that snapshot. Verbs run through the host's actions and confirmation dialog,
 * re-rating the subject first where a warning is needed, and they report back through the status
 * line and the ActionCompleted event.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Core.Processes;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.Startup;
using FreeMyMemory.Core.SystemInfo;
using FreeMyMemory.Resources;
using FreeMyMemory.Shell;
using System;
using System.Diagnostics;
using System.IO;

namespace FreeMyMemory.ViewModels;

/// <summary>
/// One row, whatever it shows. It asks the rater what its subject is, off the message pump, and
/// dresses the row when the answer comes back. It does not keep a poll loop of its own.
/// </summary>
public sealed class ItemRowViewModel : ObservableObject
{
    /// <summary>
    /// Used both for the displayed rating and for the fresh re-rating taken just before a stop or
    /// keep-off.
    /// </summary>
    private readonly ItemRater _rater;
    /// <summary>
    /// Supplies the protection level, the actions, the confirmation dialog and messages, and raises
    /// ProtectionChanged.
    /// </summary>
    private readonly IRowHost _host;
    /// <summary>
    /// Replaced by UpdateAsync and Refresh, and after a toggle by a copy that carries the new
    /// Enabled value.
    /// </summary>
    private RowSubject _subject;
    /// <summary>
    /// Null until the first rating returns; it is only written on the UI thread, after the version
    /// check.
    /// </summary>
    private RatedItem _rated;
    /// <summary>
    /// Name looked up with the rated entry on the worker thread; ApplySubjectDefaults prefers it
    /// over the subject's quick fallback name.
    /// </summary>
    private string _resolvedName;
    /// <summary>
    /// Bumped by every UpdateAsync. If A captures 1 and B then captures 2, A's answer arrives with
    /// 1 != 2 and is dropped, so an older rating never overwrites a newer one.
    /// </summary>
    private int _version;
    /// <summary>
    /// Raw path from the subject. Display and HasFile go through FilePathRule, while SuggestAsync
    /// and VirusTotalAsync read this field directly.
    /// </summary>
    private string _filePath;
    /// <summary>
    /// A null value turns off online search and the suggest link.
    /// </summary>
    private string _searchName;
    /// <summary>
    /// The flag set by the page or by a failed close check; IsInUse also adds a hidden copy's own
    /// in-use state.
    /// </summary>
    private bool _isInUse;
    /// <summary>
    /// All false until the constructor's RecomputeOffered, so nothing is offered before the facts
    /// are known.
    /// </summary>
    private Offered _offered = new Offered(false, false, false, false, false, false, false, false);

    public ItemRowViewModel(RowSubject subject, ItemRater rater, IRowHost host)
    {
        System.ArgumentNullException.ThrowIfNull(subject);
        _rater = rater ?? throw new System.ArgumentNullException(nameof(rater));
        _host = host ?? throw new System.ArgumentNullException(nameof(host));
        _subject = subject;
        // Builds the snapshot before anything binds. The command predicates below read it lazily,
        // so it only needs to exist by the time they are first queried.
        RecomputeOffered();

        // A verb can run only when the snapshot offers it and no other verb is running on this
        // row. RefreshCommands re-queries these whenever IsBusy or the offer changes.
        CloseCommand = new AsyncRelayCommand(CloseAsync, () => ShowClose && !IsBusy);
        ForceStopCommand = new AsyncRelayCommand(ForceStopAsync, () => ShowForceStop && !IsBusy);
        KeepOffCommand = new AsyncRelayCommand(KeepOffAsync, () => ShowKeepOff && !IsBusy);
        TurnOnCommand = new AsyncRelayCommand(TurnOnAsync, () => ShowTurnOn && !IsBusy);
        // The file and search commands ignore IsBusy, but VirusTotal and Suggest do not, because
        // both await work of their own.
        OpenLocationCommand = new RelayCommand(OpenLocation, () => HasFile);
        CopyPathCommand = new RelayCommand(CopyPath, () => HasFile);
        SearchOnlineCommand = new RelayCommand(SearchOnline, () => HasSearch);
        VirusTotalCommand = new AsyncRelayCommand(VirusTotalAsync, () => HasFile && !IsBusy);
        SuggestCommand = new AsyncRelayCommand(SuggestAsync, () => ShowSuggest && !IsBusy);
        OpenStartupSettingsCommand = new RelayCommand(OpenStartupSettings);
        // A weak subscription, so the host does not keep the row alive. A new protection level
        // reapplies the rating, which can change the badge, the lock reason and the offered verbs.
        WeakEventManager<IRowHost, System.EventArgs>.AddHandler(
            host, nameof(IRowHost.ProtectionChanged), OnProtectionChanged);

        // Fills the name, description and figures from the subject at once, so the row is not
        // blank while rating. Rating is then started without awaiting, because a constructor
        // cannot await; UpdateAsync catches rating failures itself.
        ApplySubjectDefaults();
        _ = UpdateAsync(subject);
    }

    /// <summary>The verbs that actually ran, so the page's own cached view can be told.</summary>
    public event System.EventHandler<ActionResult> ActionCompleted;

    public RowSubject Subject => _subject;
    public string Key => _subject.Key;
    public ItemKind Kind => _subject.Kind;
    /// <summary>What rating the item got, and what the rater knows about it. Null until the rating is back.</summary>
    public RatedItem RatedItem => _rated;

    /// <summary>
    /// Shows the generic app icon until a catalog entry supplies one.
    /// </summary>
    public string Icon
    {
        get;
        private set => SetProperty(ref field, value);
    } = Strings.Icon_app;

    public string Name
    {
        get;
        private set
        {
            // The three automation names embed Name, so they are re-raised only when the name
            // really changes.
            if (!SetProperty(ref field, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CloseAutomationName));
            OnPropertyChanged(nameof(ForceStopAutomationName));
            OnPropertyChanged(nameof(MoreAutomationName));
        }
    } = "";

    /// <summary>
    /// Code that turns the row into text gets its display name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// What the thing is for.
    /// </summary>
    public string Description
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(DescriptionLine));
            }
        }
    }

    /// <summary>
    /// The row's own blurb, put beside <see cref="Description"/> in the line under the name.
    /// The page may set it, <c>null</c> while there is none.
    /// </summary>
    public string LiveContext
    {
        get;
        set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(DescriptionLine));
            }
        }
    }

    /// <summary>
    /// <c>Description</c> and <c>LiveContext</c> combined; null when both are empty.
    /// </summary>
    public string DescriptionLine
    {
        get
        {
            var description = Description;
            var context = LiveContext;
            // For example, description "Syncs files" with no context gives "Syncs files"; with
            // both set, the two are joined through the Row_DescriptionWithContext format.
            return (string.IsNullOrEmpty(description), string.IsNullOrEmpty(context)) switch
            {
                (false, false) => Text.F(Strings.Row_DescriptionWithContext, description, context),
                (false, true) => description,
                (true, false) => context,
                _ => null
            };
        }
    }

    /// <summary>
    /// Set only for app-group and hidden-copy rows, by ShowGroup. It is null when the host has no
    /// growth watch for the group or the line's text is empty.
    /// </summary>
    public string GrowthText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public string MetricText
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>Whether the right-hand side of the grid shows CPU, disk and GPU instead of startup details.</summary>
    public bool ShowLiveColumns
    {
        get;
        set => SetProperty(ref field, value);
    }

    public string CpuText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public string DiskText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public string GpuText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>Whether the service columns replace the live-resource columns for this row.</summary>
    public bool ShowServiceColumns
    {
        get;
        set => SetProperty(ref field, value);
    }

    public string StateText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public string StartTypeText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>
    /// True only for startup subjects; ShowMetricColumn is always its opposite.
    /// </summary>
    public bool ShowStartupColumns => _subject is StartupSubject;

    public bool ShowMetricColumn => !ShowStartupColumns;

    public string ImpactText
    {
        get;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Bound to the row's own toggle switch for a startup item. A change that cannot be made
    /// puts the switch back without running the toggle.
    /// </summary>
    public bool IsOn
    {
        // False for every non-startup row and for a startup subject whose Entry is null.
        get => _subject is StartupSubject s && s.Entry is { } e && e.Enabled;
        set
        {
            // An allowed change starts the toggle without awaiting. The getter keeps reporting the
            // old state until ToggleAsync finishes and ApplyRating raises IsOn.
            if (value != IsOn && CanToggle)
            {
                _ = ToggleAsync();
                return;
            }
            // The switch has already moved in the view, so IsOn is raised later at background
            // priority, after the current binding update. The switch then re-reads the unchanged
            // getter and snaps back.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                new System.Action(() => OnPropertyChanged(nameof(IsOn))),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    public string ToggleStateText => IsOn ? Strings.Startup_On : Strings.Startup_Off;

    /// <summary>
    /// Needs a rating back, no running verb and no policy block. Turning an enabled entry off also
    /// needs CanKeepOff, while turning a disabled entry on needs nothing more; for example, an
    /// enabled entry with CanKeepOff false cannot be toggled.
    /// </summary>
    public bool CanToggle =>
        _subject is StartupSubject s && !IsBusy && _rated is not null
            && !s.Entry.BlockedByPolicy
            && (!s.Entry.Enabled || CanKeepOff);

    /// <summary>
    /// The last toggle was handed back by Windows.
    /// </summary>
    public bool IsReverted
    {
        get;
        set => SetProperty(ref field, value);
    }

    public IRelayCommand OpenStartupSettingsCommand
    {
        get;
    }

    /// <summary>Null while rating.</summary>
    public Rating? Rating
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Derived from BadgeText, whose setter raises it.
    /// </summary>
    public bool HasBadge => BadgeText is not null;
    public string BadgeText
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(HasBadge));
            }
        }
    }

    /// <summary>Which colour BadgeText is drawn in.</summary>
    public BadgeTone BadgeTone
    {
        // Keeps this tone until ApplyRating sets the tone of the rated badge.
        get;
        private set => SetProperty(ref field, value);
    } = BadgeTone.Rare;

    public bool IsDimmed
    {
        // True only for actionable rows whose permissions say dimmed; see ApplyRating.
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>Can the close verb be offered. Rating says whether the thing can be stopped at all.</summary>
    public bool CanStopNow
    {
        get;
        private set
        {
            // CanStopNow is an input to the offer snapshot, so a change rebuilds it. The Show
            // properties are raised later by OnActionsChanged at the end of ApplyRating.
            if (SetProperty(ref field, value))
            {
                RecomputeOffered();
            }
        }
    }

    /// <summary>Can it be kept from coming back.</summary>
    public bool CanKeepOff
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                RecomputeOffered();
            }
        }
    }

    public string LockedReason
    {
        // Null when nothing locks the row. Otherwise it holds the self, policy or protection-level
        // reason.
        get;
        private set => SetProperty(ref field, value);
    }

    public string Warning
    {
        // Holds the rating's mismatch reason; it is null when there is no rating or the rating
        // gives none.
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Per row, not per page.
    /// </summary>
    public bool IsBusy
    {
        get;
        private set
        {
            // A change re-queries every command, so all verbs grey out while one runs and come
            // back after.
            if (SetProperty(ref field, value))
            {
                RefreshCommands();
            }
        }
    }

    public bool IsInUse
    {
        // The getter ORs the page's flag with a hidden copy's own in-use state, but the setter
        // compares and stores only the page's flag.
        get => _isInUse || HiddenCopyInUse;
        set
        {
            if (_isInUse == value)
            {
                return;
            }
            _isInUse = value;
            OnPropertyChanged(nameof(IsInUse));
            // BusyUnusedText depends on IsInUse, and in-use is an input to the offer, so both are
            // refreshed.
            OnPropertyChanged(nameof(BusyUnusedText));
            OnActionsChanged();
        }
    }

    /// <summary>
    /// Only the text depends on this flag; it is not an input to the offered verbs.
    /// </summary>
    public bool IsBusyUnused
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(IsBusyUnused));
            OnPropertyChanged(nameof(BusyUnusedText));
        }
    }

    /// <summary>
    /// If the row is both busy-unused and in use, this is null, so the in-use chip wins.
    /// </summary>
    public string BusyUnusedText => IsBusyUnused && !IsInUse ? Strings.Row_BusyUnused : null;
    public string BusyUnusedTooltip => Strings.Row_BusyUnused_Tooltip;

    /// <summary>
    /// Only hidden-copy rows can be in use through their copy; every other row answers false.
    /// </summary>
    private bool HiddenCopyInUse =>
        _subject is HiddenCopySubject h && HiddenCopyText.ShowsInUse(h.Copy);

    public string InUseText => Strings.Row_InUse;
    /// <summary>
    /// Hidden copies get their own tooltip first, then rows showing only the chip get the apps
    /// wording, and everything else gets the general one.
    /// </summary>
    public string InUseTooltip =>
        _subject is HiddenCopySubject ? Strings.Row_HiddenCopy_InUse_Tooltip
        : InUseChipOnly ? Strings.Row_InUse_Apps_Tooltip
        : Strings.Row_InUse_Tooltip;

    /// <summary>
    /// An item that asks the user to close it themselves rather than offering to end it.
    /// </summary>
    public bool InformationOnly
    {
        get;
        set
        {
            // The description switches to the close-it-yourself text, and the offer changes with
            // it, so both are redone.
            if (!SetProperty(ref field, value))
            {
                return;
            }
            ApplySubjectDefaults();
            OnActionsChanged();
        }
    }

    /// <summary>
    /// What an <see cref="AppGroup"/> row checks before closing.
    /// </summary>
    public System.Func<AppGroup, bool> InUseCheck
    {
        get;
        set;
    }

    /// <summary>
    /// The row's feedback line. Verbs set it to the working text while they run, and RowFeedback or
    /// the verb's own outcome replaces it when they finish.
    /// </summary>
    public string StatusText
    {
        get;
        private set => SetProperty(ref field, value);
    }

    /// <summary>Whether the last stop went through but something is still running.</summary>
    public bool IsStillOpen
    {
        get;
        private set
        {
            // Still-open is an input to the offer. ShowForceStopButton is raised here because
            // Show, which sets this, does not call OnActionsChanged.
            if (!SetProperty(ref field, value))
            {
                return;
            }
            RecomputeOffered();
            OnPropertyChanged(nameof(ShowForceStopButton));
        }
    }

    /// <summary>
    /// These rows are never dimmed and never show a lock reason.
    /// </summary>
    private bool IsTurnedOffRow => _subject is TurnedOffSubject or OtherToolsSubject;

    /// <summary>
    /// True for every non-startup row, so the flag only restricts startup entries.
    /// </summary>
    private bool StartupIsOn => _subject is not StartupSubject startup || startup.Entry.Enabled;

    /// <summary>
    /// Covers background app groups, processes with no visible window and hidden copies. It drives
    /// the force-stop wording and is an input to the offer.
    /// </summary>
    private bool IsWindowless =>
        _subject switch
        {
            AppGroupSubject { IsBackground: true } => true,
            ProcessSubject { Sample.VisibleWindowCount: 0 } => true,
            HiddenCopySubject => true,
            _ => false
        };

    /// <summary>
    /// True for a hidden copy that HiddenCopyText says can be closed.
    /// </summary>
    private bool IsClosableCopy => _subject is HiddenCopySubject h && HiddenCopyText.OffersClose(h.Copy);

    /// <summary>
    /// Both are true for non-service rows, so they only restrict services.
    /// </summary>
    private bool ServiceIsRunning => _subject is not ServiceSubject svc || svc.Service.IsRunning;
    private bool ServiceIsOn => _subject is not ServiceSubject svc || svc.Service.StartType != ServiceStartType.Disabled;

    public bool InUseChipOnly
    {
        get;
        // Set by the page. A change alters the tooltip wording and is an input to the offer.
        set
        {
            if (field == value)
            {
                return;
            }
            field = value;
            OnPropertyChanged(nameof(InUseTooltip));
            OnActionsChanged();
        }
    }

    /// <summary>
    /// Built afresh on each read, so it always carries the current flags. The last value says
    /// whether turning on is possible: a turned-off item that can be turned on, or an other-tools
    /// item that is not blocked.
    /// </summary>
    private RowFacts Facts =>
        new(
            SortOf(_subject),
            Kind,
            IsWindowless,
            IsClosableCopy,
            ServiceIsRunning,
            ServiceIsOn,
            StartupIsOn,
            _isInUse,
            InUseChipOnly,
            HiddenCopyInUse,
            InformationOnly,
            CanStopNow,
            CanKeepOff,
            IsStillOpen,
            ShowStartupColumns,
            _subject is TurnedOffSubject { CanTurnOn: true } or OtherToolsSubject { Blocked: false });

    /// <summary>
    /// A subject type not listed here throws, so every subject type needs its own case.
    /// </summary>
    private static RowSort SortOf(RowSubject s) => s switch
    {
        AppGroupSubject => RowSort.AppGroup,
        ProcessSubject => RowSort.Process,
        ServiceSubject => RowSort.Service,
        StartupSubject => RowSort.Startup,
        TurnedOffSubject => RowSort.TurnedOff,
        OtherToolsSubject => RowSort.OtherTools,
        HiddenCopySubject => RowSort.HiddenCopy,
        _ => throw new System.ArgumentOutOfRangeException(nameof(s), s.GetType().Name, "an unknown row subject")
    };

    /// <summary>
    /// Only rewrites the snapshot and raises nothing; callers that need the view updated go through
    /// OnActionsChanged.
    /// </summary>
    private void RecomputeOffered() => _offered = OfferedActions.For(Facts);

    public bool ShowClose => _offered.Close;
    public bool ShowForceStop => _offered.ForceStop;

    public bool ShowForceStopButton => _offered.ForceStopButton;
    public bool ShowForceStopInMenu => _offered.ForceStopInMenu;
    public bool ShowKeepOff => _offered.KeepOff;

    public bool ShowKeepOffButton => _offered.KeepOffButton;
    public bool ShowKeepOffInMenu => _offered.KeepOffInMenu;
    public bool ShowTurnOn => _offered.TurnOn;

    /// <summary>
    /// Which wording the turn-on action takes is fixed by the kind of row.
    /// </summary>
    public string TurnOnText =>
        _subject is OtherToolsSubject ? Strings.Action_TurnOnOther : Strings.Action_TurnOn;
    /// <summary>
    /// A real path, or nothing at all.
    /// </summary>
    public string FilePathText => FilePathRule.Shown(_filePath);
    public string FilePathAutomationName =>
        FilePathText is { } p ? Text.F(Strings.Row_FilePath_Automation, p) : null;
    /// <summary>
    /// Based on the displayed path, so a path FilePathRule rejects also turns off open location,
    /// copy path and VirusTotal.
    /// </summary>
    public bool HasFile => FilePathText is not null;
    public bool HasSearch => _searchName is not null;
    /// <summary>
    /// The "more" menu shows when any of its entries would.
    /// </summary>
    public bool HasMenu => ShowForceStopInMenu || ShowKeepOffInMenu || HasFile || HasSearch || ShowSuggest;

    /// <summary>
    /// Offered only when the catalog had no entry for this item and there is an executable name to
    /// search for.
    /// </summary>
    public bool ShowSuggest => _rated is { Entry: null } && SuggestLink.ExeName(_searchName) is not null;

    /// <summary>
    /// Services read "stop service", and every other kind reads "close".
    /// </summary>
    public string CloseText => Kind == ItemKind.Service ? Strings.Action_StopService : Strings.Action_Close;
    public string CloseAutomationName => Text.F(Strings.Row_ActionFor, CloseText, Name);
    /// <summary>
    /// The stop-tree wording has its own format, with no separate verb text.
    /// </summary>
    public string ForceStopAutomationName =>
        IsStopTree
            ? Text.F(Strings.Row_StopTreeFor, Name)
            : Text.F(Strings.Row_ActionFor, ForceStopText, Name);

    /// <summary>
    /// A windowed row of process kind.
    /// </summary>
    private bool IsStopTree => !IsWindowless && Kind == ItemKind.Process;

    public string MoreAutomationName => Text.F(Strings.Row_MoreFor, Name);
    /// <summary>
    /// Windowless rows read as stop-service, windowed process rows as stop-tree, and everything
    /// else as force-stop.
    /// </summary>
    public string ForceStopText =>
        IsWindowless ? Strings.Action_StopService
        : IsStopTree ? Strings.Action_StopTree
        : Strings.Action_ForceStop;

    public IAsyncRelayCommand CloseCommand
    {
        get;
    }

    public IAsyncRelayCommand ForceStopCommand
    {
        get;
    }

    public IAsyncRelayCommand KeepOffCommand
    {
        get;
    }

    public IAsyncRelayCommand TurnOnCommand
    {
        get;
    }

    public IRelayCommand OpenLocationCommand
    {
        get;
    }

    public IRelayCommand CopyPathCommand
    {
        get;
    }

    public IRelayCommand SearchOnlineCommand
    {
        get;
    }

    public IAsyncRelayCommand VirusTotalCommand
    {
        get;
    }

    public IAsyncRelayCommand SuggestCommand
    {
        get;
    }

    /// <summary>
    /// Takes the subject and rates it off the pump; an answer overtaken by a newer update is dropped.
    /// </summary>
    public async Task UpdateAsync(RowSubject subject)
    {
        System.ArgumentNullException.ThrowIfNull(subject);
        // The new subject is shown at once with the previous rating until the new one lands.
        _subject = subject;
        RecomputeOffered();
        var version = ++_version;

        // Defaults are reapplied now, so the new subject's figures show without waiting for the
        // rating.
        ApplySubjectDefaults();

        try
        {
            // The rating, path, search name and resolved name are gathered together on a worker
            // thread. The lambda uses the local subject, so it rates what was passed even if a
            // newer update replaces _subject meanwhile.
            var (rated, file, exe, name) = await Task.Run(() =>
            {
                var r = subject.Rate(_rater);
                return (r, subject.FilePath, subject.SearchName, subject.NameFor(r?.Entry, true));
            });

            // A newer UpdateAsync has started, so this answer is stale and is thrown away.
            if (version != _version)
            {
                return;
            }
            _rated = rated;
            _filePath = file;
            _searchName = exe;
            _resolvedName = name;
            // Reruns the defaults with the resolved name, then sets the badge, permissions and
            // verbs.
            ApplyRating();
        }
        catch (System.Exception ex)
        {
            // The failure is logged. If this update is still the current one, the row shows an
            // Unknown rating with no path or search name, so the file and search verbs go off.
            AppLog.Error("Rating " + subject.Key + " failed", ex);
            if (version != _version)
            {
                return;
            }
            _rated = new RatedItem(Core.Model.Rating.Unknown, null, null);
            _filePath = null;
            _searchName = null;
            _resolvedName = null;
            ApplyRating();
        }
    }

    /// <summary>
    /// Takes a fresh subject for the same item without rating it again; a different key goes
    /// through <see cref="UpdateAsync"/>.
    /// </summary>
    public void Refresh(RowSubject subject)
    {
        System.ArgumentNullException.ThrowIfNull(subject);
        // A different key means a different item, so it needs a full rating.
        if (subject.Key != _subject.Key)
        {
            _ = UpdateAsync(subject);
            return;
        }
        // A hidden copy's badge comes from the copy itself, so moving into or out of one needs a
        // full ApplyRating. Other rows keep their rating, path and search name; their live
        // figures are redrawn, and the offer and the switch are raised again only when the new
        // subject changed them, as a process that lost its windows or a service that stopped does.
        var wasCopy = _subject is HiddenCopySubject;
        var (offered, wasOn) = (_offered, IsOn);
        _subject = subject;
        RecomputeOffered();
        if (wasCopy || subject is HiddenCopySubject)
        {
            ApplyRating();
        }
        else
        {
            ApplySubjectDefaults();
            if (_offered != offered || IsOn != wasOn)
            {
                OnActionsChanged();
            }
        }
    }

    /// <summary>
    /// Decides, synchronously, what the row shows from the subject and the last rating.
    /// </summary>
    private void ApplySubjectDefaults()
    {
        var entry = _rated?.Entry;
        // The resolved name is used once rating has produced one; until then the subject's quick
        // name with the cached entry is shown.
        Name = _resolvedName ?? _subject.NameFor(entry, false);
        // Fallback order: the subject's fixed description, then the close-it-yourself text for
        // information-only rows, then the catalog description, then the subject's default, then
        // "not listed" once a rating came back without an entry. While rating with nothing else
        // available, it is null.
        Description = _subject.FixedDescription ?? (InformationOnly ? Strings.Row_CloseItYourself : (entry?.Description ?? _subject.DefaultDescription ?? (entry is null && _rated is not null ? Strings.Row_NotListed : null)));
        Icon = Text.Icon(entry?.Icon);
        // Only groups, hidden copies, processes and services carry live figures; other kinds keep
        // whatever these properties already held.
        switch (_subject)
        {
            case AppGroupSubject group:
                ShowGroup(group.Group);
                break;
            case HiddenCopySubject copy:
                ShowGroup(copy.Group);
                // A hidden copy's in-use state comes from the copy, which may have changed with
                // the subject, so both are raised explicitly.
                OnPropertyChanged(nameof(IsInUse));
                OnPropertyChanged(nameof(InUseTooltip));
                break;
            case ProcessSubject p:
                MetricText = Format.Bytes(p.Sample.PrivateBytes);
                CpuText = Format.Percent(p.Sample.CpuPercent);
                DiskText = Format.Rate(p.Sample.DiskBytesPerSec);
                GpuText = Format.Percent(p.Sample.GpuPercent);
                break;
            case ServiceSubject s:
                StateText = Text.Get(ServiceList.StateKey(s.Service));
                StartTypeText = ServiceList.StartTypeText(s.Service);
                break;
        }
    }

    /// <summary>
    /// Shows the group's summed memory, CPU, disk and GPU, plus a growth line when the host watches
    /// this group.
    /// </summary>
    private void ShowGroup(AppGroup g)
    {
        string growth = null;
        if (_host.GrowthOf(g.Key) is { } growthWatch)
        {
            // Line returns a resource key and its arguments. A key with no text gives no growth
            // line rather than an empty one.
            var (key, args) = GrowthWatch.Line(growthWatch);
            var line = Text.Get(key);
            growth = string.IsNullOrEmpty(line) ? null : Text.F(line, args);
        }
        GrowthText = growth;

        MetricText = Format.Bytes(g.TotalPrivateBytes);
        CpuText = Format.Percent(g.TotalCpuPercent);
        DiskText = Format.Rate(g.TotalDiskBytesPerSec);
        GpuText = Format.Percent(g.TotalGpuPercent);
    }

    /// <summary>
    /// Raised by the host through the weak subscription made in the constructor.
    /// </summary>
    private void OnProtectionChanged(object sender, System.EventArgs e) => ApplyRating();

    private void ApplyRating()
    {
        // Defaults come first so the name and description match the rating that is about to be
        // shown.
        ApplySubjectDefaults();
        var rated = _rated;

        Warning = rated?.MismatchReason;

        if (rated is null)
        {
            // Still rating: no badge, no dimming, and nothing can be stopped or kept off.
            Rating = null;
            BadgeText = null;
            IsDimmed = false;
            CanStopNow = CanKeepOff = false;
            LockedReason = null;
        }
        else
        {
            var rating = rated.Rating;
            var badge = RowPolicy.Badge(rated, Kind);
            // A hidden copy's own badge, when it has one, replaces the rating's badge.
            if (_subject is HiddenCopySubject hiddenCopy && HiddenCopyText.Badge(hiddenCopy.Copy) is { } hiddenCopyBadge)
            {
                badge = hiddenCopyBadge;
            }
            // A badge key with no text falls back to the unknown badge.
            var badgeText = Text.Get(badge.TextKey) ?? Strings.Badge_Unknown;
            // Permissions combine the rating, the host's current protection level and the row's
            // kind.
            var permissions = RowPolicy.Permissions(rating, _host.Protection, Kind);

            Rating = rating;
            // Dimmed badges show bare text. Others get the dot prefix; for example, text "Safe"
            // becomes the dot, a space, then "Safe".
            BadgeText = badge.Dimmed ? badgeText : Strings.Badge_Dot + " " + badgeText;
            BadgeTone = badge.Tone;
            CanStopNow = permissions.CanStopNow;
            CanKeepOff = permissions.CanKeepOff;
            // Turned-off and other-tools rows and disabled startup entries are not actionable, so
            // they are never dimmed and show no lock reason.
            var actionable = !IsTurnedOffRow && StartupIsOn;
            IsDimmed = actionable && permissions.Dimmed;
            // The app's own process gets the self reason ahead of any permission reason.
            LockedReason = !actionable ? null
                : rated.IsSelf ? Strings.Reason_Self
                : ReasonText(permissions.Reason, permissions.NeededLevel);
        }

        // A policy block wins over any other reason, even on rows that are not actionable.
        if (_subject is StartupSubject { Entry.BlockedByPolicy: true })
        {
            LockedReason = Strings.Startup_BlockedByPolicy;
        }

        OnActionsChanged();
    }

    /// <summary>
    /// Rebuilds the snapshot, then raises everything that reads it or the subject, then re-queries
    /// the commands.
    /// </summary>
    private void OnActionsChanged()
    {
        RecomputeOffered();
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(ToggleStateText));
        OnPropertyChanged(nameof(CanToggle));
        OnPropertyChanged(nameof(ShowStartupColumns));
        OnPropertyChanged(nameof(TurnOnText));
        OnPropertyChanged(nameof(ShowClose));
        OnPropertyChanged(nameof(ShowForceStop));
        OnPropertyChanged(nameof(ShowForceStopButton));
        OnPropertyChanged(nameof(ShowForceStopInMenu));
        OnPropertyChanged(nameof(ForceStopText));
        OnPropertyChanged(nameof(CloseAutomationName));
        OnPropertyChanged(nameof(ForceStopAutomationName));
        OnPropertyChanged(nameof(ShowKeepOff));
        OnPropertyChanged(nameof(ShowKeepOffButton));
        OnPropertyChanged(nameof(ShowKeepOffInMenu));
        OnPropertyChanged(nameof(ShowTurnOn));
        OnPropertyChanged(nameof(HasFile));
        OnPropertyChanged(nameof(FilePathText));
        OnPropertyChanged(nameof(FilePathAutomationName));
        OnPropertyChanged(nameof(HasSearch));
        OnPropertyChanged(nameof(ShowSuggest));
        OnPropertyChanged(nameof(HasMenu));
        RefreshCommands();
    }

    /// <summary>
    /// NeedsLevel without a level, and any other reason, gives null, so no lock text is shown.
    /// </summary>
    private static string ReasonText(BlockReason reason, ProtectionLevel? level) => reason switch
    {
        BlockReason.WindowsNeedsIt => Strings.Reason_WindowsNeedsIt,
        BlockReason.NeverKeepOff => Strings.Reason_NeverKeepOff,
        BlockReason.NeedsLevel when level is { } needed => Text.F(Strings.Reason_NeedsLevel, Text.Level(needed)),
        _ => null
    };

    /// <summary>
    /// CanToggle is raised here too because it depends on IsBusy.
    /// </summary>
    private void RefreshCommands()
    {
        CloseCommand.NotifyCanExecuteChanged();
        ForceStopCommand.NotifyCanExecuteChanged();
        KeepOffCommand.NotifyCanExecuteChanged();
        TurnOnCommand.NotifyCanExecuteChanged();
        OpenLocationCommand.NotifyCanExecuteChanged();
        CopyPathCommand.NotifyCanExecuteChanged();
        SearchOnlineCommand.NotifyCanExecuteChanged();
        VirusTotalCommand.NotifyCanExecuteChanged();
        SuggestCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanToggle));
    }

    /// <summary>
    /// Re-rates on a worker thread so the confirmation reflects the item's current state rather
    /// than the row's cached rating; a failure counts as Unknown. When NeedsConfirm is true, the caller
    /// asks for confirmation before going on. The consequence text comes from the catalog entry,
    /// else a console-host note, else the unknown text.
    /// </summary>
    private async Task<(bool NeedsConfirm, string Consequence)> FreshWarningAsync(RowSubject subject)
    {
        RatedItem rated;
        try
        {
            rated = await Task.Run(() => subject.Rate(_rater));
        }
        catch (System.Exception ex)
        {
            AppLog.Error("Re-rating " + subject.Key + " failed", ex);
            rated = new RatedItem(Core.Model.Rating.Unknown, null, null);
        }
        var needsConfirm = ProtectionPolicy.ConfirmBeforeStop(rated?.Rating ?? Core.Model.Rating.Unknown, subject.ExeName);
        var consequence = rated?.Entry?.Consequence;
        if (consequence is null)
        {
            consequence = ConsoleHosts.IsHost(subject.ExeName)
                ? Strings.Consequence_ConsoleHost
                : Strings.Consequence_Unknown;
        }

        return (needsConfirm, consequence);
    }

    private async Task<(bool NeedsConfirm, string Consequence, bool InUse)> FreshCloseCheckAsync(RowSubject subject)
    {
        // The in-use check applies only to app-group rows with a check set. It starts before the
        // re-rate is awaited, so both run at once, and a check that throws counts as in use, which
        // blocks the close.
        var inUseTask = InUseCheck is { } check && subject is AppGroupSubject app
            ? Task.Run(() =>
            {
                try
                {
                    return check(app.Group);
                }
                catch (System.Exception ex)
                {
                    AppLog.Error("In use check for " + subject.Key + " failed", ex);
                    return true;
                }
            })
            : Task.FromResult(false);
        var warning = await FreshWarningAsync(subject);
        return (warning.NeedsConfirm, warning.Consequence, await inUseTask);
    }

    private ServiceActionFlow ServiceFlow()
    {
        // A new flow is built per call. Protection is read through a lambda, so the flow sees the
        // level current when it asks, and unknown text keys pass through as the key itself.
        return ServiceActionFlow.For(_rater, _host.Actions, () => _host.Protection, async confirm =>
            await _host.ConfirmAsync(confirm.Compose(key => Text.Get(key) ?? key)));
    }

    private async Task CloseAsync()
    {
        // The subject is captured so that a subject swapped during the awaits does not change the
        // target.
        var subject = _subject;
        // Services and hidden copies have their own confirmation paths and skip the check below.
        if (subject is ServiceSubject svc)
        {
            await RunAsync(RowVerb.Close, () => ServiceFlow().StopAsync(svc.Service));
            return;
        }

        if (subject is HiddenCopySubject hiddenCopy)
        {
            await CloseHiddenCopyAsync(hiddenCopy);
            return;
        }

        // A fresh read, not the page's own cached view.
        IsBusy = true;
        var warning = await FreshCloseCheckAsync(subject);
        IsBusy = false;

        // When the item is in use, no action runs and ActionCompleted is not raised; the row only
        // marks itself and tells the user.
        if (warning.InUse)
        {
            IsInUse = true;
            StatusText = Strings.FreeItNow_InUse;
            return;
        }

        // Confirmation is asked only when the fresh rating requires it. Declining returns without
        // touching the status line.
        if (warning.NeedsConfirm && !await _host.ConfirmAsync(Text.F(Strings.Confirm_Stop, Name, warning.Consequence)))
        {
            return;
        }

        // A group is closed through its root process id. Any other kind gets a Failed result
        // without acting.
        await RunAsync(RowVerb.Close, () => subject switch
        {
            AppGroupSubject a => _host.Actions.CloseAsync(a.Group.Root.Id),
            ProcessSubject p => _host.Actions.CloseAsync(p.Sample.Id),
            _ => System.Threading.Tasks.Task.FromResult(new ActionResult(ActionOutcome.Failed, null))
        });
    }

    private async Task CloseHiddenCopyAsync(HiddenCopySubject subject)
    {
        // A copy that is not closable returns silently, with no dialog.
        if (!subject.Copy.Closable)
        {
            return;
        }
        var copy = subject.Copy;
        // The confirmation text comes from a key chosen for this copy and is filled with the
        // browser name and the tree's size. A missing key gives an empty format string.
        if (!await _host.ConfirmAsync(Text.F(
                Text.Get(HiddenCopyText.RowConfirmKey(copy)) ?? "",
                copy.BrowserName, Format.Bytes(copy.TreeBytes))))
        {
            return;
        }

        IsBusy = true;
        StatusText = Strings.Status_Working;
        HiddenCopyStopResult r;
        try
        {
            r = await _host.CloseHiddenCopyAsync(subject.Group);
        }
        catch (System.Exception ex)
        {
            r = new HiddenCopyStopResult(new ActionResult(ActionOutcome.Failed, ex.Message), 0, 0);
        }
        finally
        {
            IsBusy = false;
        }

        // A refusal means the group was left alone because an app gained a window or the group
        // changed. Success with no detail shows the freed bytes, and anything else goes to
        // RowFeedback as a force-stop.
        switch (r.Refused)
        {
            case HiddenCopyRefusal.InUse:
                StatusText = Strings.Row_HiddenCopy_SkippedInUse;
                break;
            case HiddenCopyRefusal.Changed:
                StatusText = Strings.Row_HiddenCopy_SkippedChanged;
                break;
            default:
                if (r.Result.Outcome == ActionOutcome.Done && r.Result.Detail is null)
                {
                    StatusText = Text.F(Strings.Row_HiddenCopy_Closed, Format.Bytes(r.FreedBytes));
                }
                else
                {
                    Show(RowVerb.ForceStop, r.Result);
                }
                break;
        }

        // Raised for refusals and failures too, so the page always learns the outcome.
        ActionCompleted?.Invoke(this, r.Result);
    }

    private async Task ForceStopAsync()
    {
        var subject = _subject;
        // Force-stop always confirms and does no re-rate. Console hosts get an extra sentence
        // added to the message.
        var consequence = Text.F(
            Strings.Confirm_ForceStop,
            Name);
        if (ConsoleHosts.IsHost(subject.ExeName))
        {
            consequence += " " + Text.F(Strings.Confirm_ForceStop_ConsoleHost, Name);
        }
        if (!await _host.ConfirmAsync(consequence))
        {
            return;
        }

        // A group stops its whole tree, and a process is force-stopped by id.
        await RunAsync(RowVerb.ForceStop, () => subject switch
        {
            AppGroupSubject a => _host.Actions.StopTreeAsync(a.Group),
            ProcessSubject p => _host.Actions.ForceStopAsync(p.Sample.Id),
            _ => System.Threading.Tasks.Task.FromResult(new ActionResult(ActionOutcome.Failed, null))
        });
    }

    private async Task KeepOffAsync()
    {
        var subject = _subject;
        // Services go through the service flow, which does its own confirming.
        if (subject is ServiceSubject svc)
        {
            await RunAsync(RowVerb.KeepOff, () => ServiceFlow().KeepOffAsync(svc.Service));
            return;
        }

        // A fresh read, same reason as CloseAsync.
        IsBusy = true;
        var warning = await FreshWarningAsync(subject);
        IsBusy = false;
        if (warning.NeedsConfirm && !await _host.ConfirmAsync(Text.F(Strings.Confirm_KeepOff, Name, warning.Consequence)))
        {
            return;
        }

        // Only startup entries reach a real action here; every other kind gets a Failed result.
        await RunAsync(RowVerb.KeepOff, () => subject switch
        {
            StartupSubject i => _host.Actions.KeepOffStartupAsync(i.Entry),
            _ => System.Threading.Tasks.Task.FromResult(new ActionResult(ActionOutcome.Failed, null))
        });
    }

    private async Task TurnOnAsync()
    {
        var subject = _subject;
        // Other-tools items confirm with the subject's own message, and turned-off items turn on
        // without asking.
        if (subject is OtherToolsSubject other && !await _host.ConfirmAsync(other.ConfirmMessage))
        {
            return;
        }

        // Every row kind is turned on by its key.
        await RunAsync(RowVerb.TurnOn, () => _host.Actions.TurnOnAsync(subject.Key));
    }

    private async Task ToggleAsync()
    {
        if (_subject is not StartupSubject subject)
        {
            return;
        }

        // The entry's state before the flick decides the direction: an off entry is turned on, and
        // an on entry is kept off.
        var wasOff = !subject.Entry.Enabled;
        var flow = new StartupToggleFlow(
            _rater.Rate,
            () => _host.Protection,
            _host.Actions.KeepOffStartupAsync,
            _host.Actions.TurnOnAsync,
            confirm => _host.ConfirmAsync(confirm.Compose(key => Text.Get(key) ?? key)),
            () => _host.StoreSid);
        IsBusy = true;
        StatusText = Strings.Status_Working;
        StartupToggleOutcome outcome;
        try
        {
            outcome = await flow.SetAsync(subject.Entry, wasOff);
        }
        catch (System.Exception ex)
        {
            // On a throw, the current Enabled value is kept and the result is Failed with the
            // exception's message, not reverted.
            outcome = new StartupToggleOutcome(subject.Entry.Enabled, new ActionResult(ActionOutcome.Failed, ex.Message), false, default, null);
        }
        finally
        {
            IsBusy = false;
        }

        // Put the real state back instead of leaving the switch showing what the user just
        // flicked it to.
        if (ReferenceEquals(_subject, subject) && outcome.IsOn != subject.Entry.Enabled)
        {
            _subject = subject with { Entry = subject.Entry with { Enabled = outcome.IsOn } };
            RecomputeOffered();
        }

        // Raises IsOn, CanToggle and the offered verbs for the new state.
        ApplyRating();

        var result = outcome.Result;
        if (outcome.Reverted)
        {
            IsReverted = true;
            // "Removed from the list" is not what happened here - Windows gave it back.
            StatusText = null;
        }
        else if (result.Outcome == ActionOutcome.NotAllowedAtLevel)
        {
            // An exact match on the "Blocked by policy" detail maps to the policy text; otherwise
            // the flow's reason is used, else a general not-allowed text.
            StatusText = result.Detail == "Blocked by policy"
                ? Strings.Startup_BlockedByPolicy
                : (ReasonText(outcome.Reason, outcome.NeededLevel) ?? Strings.Status_NotAllowed);
        }
        else
        {
            // The direction of the toggle picks the verb whose wording RowFeedback uses.
            Show(wasOff ? RowVerb.TurnOn : RowVerb.KeepOff, result);
        }

        ActionCompleted?.Invoke(this, result);
    }

    private void OpenStartupSettings()
    {
        // Demo mode opens nothing.
        if (DemoGuard.IsOn)
        {
            return;
        }
        try
        {
            // Shell execution is needed for the ms-settings URI. The returned process is disposed
            // at once because nothing waits on it.
            var info = new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true };
            using System.Diagnostics.Process _ = System.Diagnostics.Process.Start(info);
        }
        catch (System.Exception ex)
        {
            _host.ShowMessage(Text.F(Strings.Message_OpenFailed, ex.Message));
        }
    }

    /// <summary>
    /// Shared wrapper for the verbs. A thrown exception becomes a Failed result with its message,
    /// so the row always gets a status and the event always fires.
    /// </summary>
    private async Task RunAsync(RowVerb verb, System.Func<System.Threading.Tasks.Task<ActionResult>> action)
    {
        IsBusy = true;
        StatusText = Strings.Status_Working;

        ActionResult r;
        try
        {
            r = await action();
        }
        catch (System.Exception ex)
        {
            r = new ActionResult(ActionOutcome.Failed, ex.Message);
        }
        finally
        {
            // The busy flag is cleared before Show runs, so the commands are live again when the
            // result shows.
            IsBusy = false;
        }

        Show(verb, r);
        ActionCompleted?.Invoke(this, r);
    }

    private void Show(RowVerb verb, ActionResult r)
    {
        // RowFeedback decides the status text, the still-open flag and whether to offer a restart
        // as admin, given whether the host already runs as admin.
        var note = RowFeedback.Describe(verb, Kind, r, _host.IsAdmin);
        IsStillOpen = note.StillOpen;
        StatusText = note.Compose(key => Text.Get(key) ?? key);
        if (note.OfferAdmin)
        {
            _host.OfferAdmin();
        }
    }

    private void OpenLocation()
    {
        // Demo mode and a hidden path both do nothing.
        if (FilePathText is not { } path || DemoGuard.IsOn)
        {
            return;
        }

        // A file that is not on disk has nothing to select, but its folder is still the right thing to open.
        try
        {
            var explorer = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe");
            // For example, an existing C:\Apps\tool.exe gives /select,"C:\Apps\tool.exe", while a
            // missing one opens "C:\Apps". Explorer is launched by its full path under the Windows
            // folder, without shell execution.
            var arguments = File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + Path.GetDirectoryName(path) + "\"";
            var info = new System.Diagnostics.ProcessStartInfo(explorer, arguments) { UseShellExecute = false };
            using System.Diagnostics.Process _ = System.Diagnostics.Process.Start(info);
        }
        catch (System.Exception ex)
        {
            _host.ShowMessage(Text.F(Strings.Message_OpenFailed, ex.Message));
        }
    }

    private void CopyPath()
    {
        if (FilePathText is not { } path || DemoGuard.IsOn)
        {
            return;
        }

        try
        {
            // A clipboard failure is shown to the user rather than thrown.
            Clipboard.SetText(path);
        }
        catch (System.Exception ex)
        {
            _host.ShowMessage(Text.F(Strings.Message_CopyFailed, ex.Message));
        }
    }

    private void SearchOnline()
    {
        if (_searchName is { } exe)
        {
            // Only a non-null search name builds a search link; otherwise nothing opens.
            WebLinkOpener.Open(WebLinks.Search(exe), _host.ShowMessage);
        }
    }

    private async Task SuggestAsync()
    {
        if (DemoGuard.IsOn)
        {
            return;
        }

        // The values are captured on the UI thread before the work moves off it.
        var exe = _searchName;
        var file = _filePath;
        var kind = Kind;
        IsBusy = true;
        try
        {
            // Read the version block so a file with no catalog entry can still be named.
            var link = await Task.Run(() =>
            {
                string product = null, publisher = null;
                // The version block is read only when the file exists; otherwise the product and
                // publisher stay null and the link is built from the name alone.
                if (file is not null && File.Exists(file))
                {
                    var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                    publisher = info.CompanyName;
                    product = info.FileDescription;
                }
                return SuggestLink.Build(exe, product, publisher, kind, key => Text.Get(key) ?? key);
            });
            // A null link opens nothing.
            if (link is not null)
            {
                WebLinkOpener.Open(link, _host.ShowMessage);
            }
        }
        catch (System.Exception ex)
        {
            _host.ShowMessage(Text.F(Strings.Message_OpenFailed, ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task VirusTotalAsync()
    {
        if (_filePath is not { } path || DemoGuard.IsOn)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The file is hashed on a worker thread, and the lookup is opened by hash. A file that
            // cannot be read ends in the shown error message.
            var hash = await Task.Run(() => WebLinks.Sha256OfFile(path));
            WebLinkOpener.Open(WebLinks.VirusTotal(hash), _host.ShowMessage);
        }
        catch (System.Exception ex)
        {
            _host.ShowMessage(Text.F(Strings.Message_OpenFailed, ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
