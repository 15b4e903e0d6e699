/*
 * The Free it now dialog's model. It offers one ticked item per freeable app; on confirm it closes
 * the ticked ones one by one (fresh rating and level check, last in-use check, polite close),
 * waits for the memory to settle and measures what was freed as used memory before minus after.
 * An item still running afterwards can be force stopped, which measures again. Changed is raised
 * after each step from the caller's context, which for the dialog is the UI thread, because the
 * awaits here resume where they started.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Advisor;

/// <summary>Choose, close, measure, force stop: one Free it now run.</summary>
public sealed class FreeItNowSession
{
    private readonly Func<AppGroup, RatedItem> _rate;
    private readonly Func<ProtectionLevel> _level;
    private readonly Func<ProcessIdentity, Task<ActionResult>> _close;
    private readonly Func<AppGroup, Task<ActionResult>> _stopTree;
    private readonly Func<Task<long>> _readUsedBytes;
    private readonly TimeSpan _settle;
    private readonly Func<TimeSpan, Task> _wait;
    private readonly Func<AppGroup, bool> _isInUseNow;
    /// <summary>Used memory read just before the first close; null until then or when the read failed.</summary>
    private long? _usedBefore;

    /// <summary>A run over the freeable apps, every one ticked, waiting for the choice.</summary>
    /// <param name="groups">The freeable apps, one item each, in this order.</param>
    /// <param name="rate">Rates an app afresh just before it is closed.</param>
    /// <param name="level">The protection level, read at each close.</param>
    /// <param name="close">The polite close of the app's root process.</param>
    /// <param name="stopTree">Stops the app's whole process tree.</param>
    /// <param name="readUsedBytes">Reads the PC's used memory.</param>
    /// <param name="settle">How long the memory is left to settle before it is measured.</param>
    /// <param name="wait">Waits out the settle time; null waits for real (tests pass their own).</param>
    /// <param name="isInUseNow">The last in-use check before an app is closed.</param>
    public FreeItNowSession(IReadOnlyList<RatedGroup> groups, Func<AppGroup, RatedItem> rate,
        Func<ProtectionLevel> level, Func<ProcessIdentity, Task<ActionResult>> close,
        Func<AppGroup, Task<ActionResult>> stopTree, Func<Task<long>> readUsedBytes, TimeSpan settle,
        Func<TimeSpan, Task>? wait, Func<AppGroup, bool> isInUseNow)
    {
        Items = groups.Select(g => new FreeItem(g)).ToList();
        _rate = rate;
        _level = level;
        _close = close;
        _stopTree = stopTree;
        _readUsedBytes = readUsedBytes;
        _settle = settle;
        _wait = wait ?? (span => Task.Delay(span));
        _isInUseNow = isInUseNow;
    }

    /// <summary>The freeable apps.</summary>
    public IReadOnlyList<FreeItem> Items { get; }

    /// <summary>How many items are ticked.</summary>
    public int CheckedCount => Items.Count(i => i.IsChecked);

    /// <summary>The memory the ticked items hold.</summary>
    public long CheckedBytes => Items.Where(i => i.IsChecked).Sum(i => i.Group.TotalPrivateBytes);

    /// <summary>Used memory before the closes minus after the settle, never below zero; null until measured or when a read failed.</summary>
    public long? FreedBytes { get; private set; }

    /// <summary>Where the run is.</summary>
    public FreeItNowPhase Phase { get; private set; }

    /// <summary>An item changed, or everything did (null).</summary>
    public event Action<FreeItem?>? Changed;

    /// <summary>Ticks or unticks an item; only while choosing.</summary>
    public void SetChecked(FreeItem item, bool value)
    {
        if (Phase != FreeItNowPhase.Choosing || item.IsChecked == value) return;
        item.IsChecked = value;
        Changed?.Invoke(item);
    }

    /// <summary>Closes the ticked items one by one, then measures what was freed.</summary>
    public async Task CloseCheckedAsync()
    {
        if (Phase != FreeItNowPhase.Choosing || CheckedCount == 0) return;
        SetPhase(FreeItNowPhase.Closing);
        _usedBefore = await ReadUsedAsync();
        foreach (var item in Items.Where(i => i.IsChecked))
        {
            await StepAsync(item, FreeItemState.Ended, async () =>
            {
                // The rating and the level may have moved since the plan was made, and the app may
                // have been picked up again. The plan's own rule applies: stoppable now, unasked.
                item.Rating = _rate(item.Group);
                var rating = item.Rating.Rating;
                if (!ProtectionPolicy.CanStopNow(rating, _level()) || ProtectionPolicy.NeedsConfirmation(rating))
                    return new ActionResult(ActionOutcome.NotAllowedAtLevel);
                if (_isInUseNow(item.Group))
                {
                    item.State = FreeItemState.InUse;
                    return null;
                }
                return await _close(item.Group.Root.Id);
            });
        }
        await MeasureAsync();
    }

    /// <summary>Stops a still-running item's whole tree, then measures again.</summary>
    public async Task ForceStopAsync(FreeItem item)
    {
        if (Phase != FreeItNowPhase.Results || !item.CanForceStop) return;
        SetPhase(FreeItNowPhase.Closing);
        await StepAsync(item, FreeItemState.Freed, async () => await _stopTree(item.Group));
        await MeasureAsync();
    }

    /// <summary>
    /// Runs one action on an item and records its result; a null result means the step set the
    /// state itself. A throw counts as a failure, so the run always reaches its results.
    /// </summary>
    private async Task StepAsync(FreeItem item, FreeItemState ended, Func<Task<ActionResult?>> act)
    {
        ActionResult? result;
        try { result = await act(); }
        catch (Exception e) { result = new ActionResult(ActionOutcome.Failed, e.Message); }
        if (result is not null)
        {
            item.Detail = result.Detail;
            // Whatever is still running after the action can be force stopped.
            (item.State, item.CanForceStop) = result.Outcome switch
            {
                ActionOutcome.Done or ActionOutcome.AlreadyGone => (ended, false),
                ActionOutcome.StillRunning => (FreeItemState.StillOpen, true),
                ActionOutcome.NeedsAdmin => (FreeItemState.NeedsElevation, false),
                ActionOutcome.NotAllowedAtLevel => (FreeItemState.NotAllowed, false),
                _ => (FreeItemState.Failed, true),
            };
        }
        Changed?.Invoke(item);
    }

    /// <summary>Waits for the memory to settle, then sets FreedBytes from the reading before the closes.</summary>
    private async Task MeasureAsync()
    {
        SetPhase(FreeItNowPhase.Measuring);
        await _wait(_settle);
        var after = await ReadUsedAsync();
        FreedBytes = _usedBefore is { } before && after is { } usedAfter ? Math.Max(0, before - usedAfter) : null;
        SetPhase(FreeItNowPhase.Results);
    }

    /// <summary>The used memory, or null when it cannot be read.</summary>
    private async Task<long?> ReadUsedAsync()
    {
        try { return await _readUsedBytes(); }
        catch (Exception) { return null; }
    }

    private void SetPhase(FreeItNowPhase phase)
    {
        Phase = phase;
        Changed?.Invoke(null);
    }
}
