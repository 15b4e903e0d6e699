/*
 * Runs the stop and keep-off actions for one service in a fixed order. It reads the protection
 * level, rates the service again off the calling thread, checks the policy gate, and asks at most
 * one up-front confirmation. Only then does it call the injected action. The action gets callbacks
 * that ask about dependent services and, for keep-off, about a missing restore point, so those
 * questions are raised from inside the action at the moment they arise. Every collaborator is a
 * delegate given to the constructor, and `For` wires in the real rater and actions. Each path ends
 * in an `ActionResult`, including refusal and cancellation.
 */
using System.Linq;
using System.Threading.Tasks;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;

namespace FreeMyMemory.Core.Pages;

/// <summary>
/// stop, disable and keep-off service operation orchestration.
/// </summary>
/// <remarks>
/// <para>
/// The steps before anything is stopped: freshly read rating → protection level gate → one
/// confirmation naming the service and its consequence → the action itself, which asks back when
/// no restore point could be taken or when stopping would take other services down too.
/// </para>
/// <para>
/// Every question is a testable record, not a dialog: behaviour can be checked without a window,
/// and ordering is part of the behaviour.
/// </para>
/// <para>
/// <see cref="StopAsync"/> and <see cref="KeepOffAsync"/> return a result rather than throwing:
/// a cancelled action is not an error.
/// </para>
/// </remarks>
public sealed class ServiceActionFlow
{
  /// <summary>Windows Update's service name.</summary>
  public const string WindowsUpdateService = "wuauserv";

  /// <summary>What to say when the person declines; shown exactly where the result is shown.</summary>
  public const string Cancelled = "Cancelled";

  private readonly Func<ServiceInfo, RatedItem> rate;
  private readonly Func<ProtectionLevel> level;
  /// <summary>
  /// Called with the service and a callback; the action hands the callback the dependent services
  /// it would stop, and a true answer means go ahead.
  /// </summary>
  private readonly Func<ServiceInfo, Func<IReadOnlyList<ServiceInfo>, Task<bool>>, Task<ActionResult>> stop;
  /// <summary>
  /// Like `stop`, but also gets a restore-point callback that receives why no point exists; false
  /// from either callback means stop here.
  /// </summary>
  private readonly Func<ServiceInfo, Func<RestorePointResult, Task<bool>>, Func<IReadOnlyList<ServiceInfo>, Task<bool>>, Task<ActionResult>> keepOff;
  /// <summary>
  /// Shows one question and returns true only when the person agrees.
  /// </summary>
  private readonly Func<ServiceConfirm, Task<bool>> confirm;

  public ServiceActionFlow (
      Func<ServiceInfo, RatedItem> rate,
      Func<ProtectionLevel> level,
      Func<ServiceInfo, Func<IReadOnlyList<ServiceInfo>, Task<bool>>, Task<ActionResult>> stop,
      Func<ServiceInfo, Func<RestorePointResult, Task<bool>>, Func<IReadOnlyList<ServiceInfo>, Task<bool>>, Task<ActionResult>> keepOff,
      Func<ServiceConfirm, Task<bool>> confirm)
  {
    // All five delegates are required; a null one fails at construction rather than partway
    // through an action.
    this.rate = rate ?? throw new ArgumentNullException (nameof (rate));
    this.level = level ?? throw new ArgumentNullException (nameof (level));
    this.stop = stop ?? throw new ArgumentNullException (nameof (stop));
    this.keepOff = keepOff ?? throw new ArgumentNullException (nameof (keepOff));
    this.confirm = confirm ?? throw new ArgumentNullException (nameof (confirm));
  }

  /// <summary>Binds the flow to the real actions. The dialog is supplied by the caller (view),
  /// so nothing in this assembly references WPF.</summary>
  public static ServiceActionFlow For (
      ItemRater rater, ActionService actions, Func<ProtectionLevel> level,
      Func<ServiceConfirm, Task<bool>> confirm)
  {
    ArgumentNullException.ThrowIfNull (rater);
    ArgumentNullException.ThrowIfNull (actions);

    // `level` and `confirm` are not checked in `For`; a null one is still rejected by the
    // constructor.
    return new (rater.Rate, level,
                (s, deps) => actions.StopServiceAsync (s, deps),
                actions.KeepOffServiceAsync,
                confirm);
  }

  /// <summary>
  /// Compares the service name, not the display name, ordinally and ignoring case.
  /// </summary>
  public static bool IsWindowsUpdate (ServiceInfo s)
      => string.Equals (s.Name, WindowsUpdateService, StringComparison.OrdinalIgnoreCase);

  /// <summary>Stops the service after this flow's rating and dependent questions.</summary>
  public async Task<ActionResult> StopAsync (ServiceInfo s)
  {
    ArgumentNullException.ThrowIfNull (s);

    // The level is read once, before the rating, and that value is used for the whole call.
    var lvl = level ();

    // A fresh rating is used instead of the one the list showed, so a change since the last scan
    // is honoured.
    var fresh = await FreshAsync (s);
    string name = NameOf (s, fresh);

    // The gate comes before any question, so a disallowed service never reaches a dialog; the
    // result carries the shown name.
    if (!ProtectionPolicy.CanStopNow (fresh.Rating, lvl))
      return new (ActionOutcome.NotAllowedAtLevel, name);

    // Ratings that need no confirmation skip straight to the action. A declined question returns
    // `Failed` with the `Cancelled` text and does not run the action.
    if (ProtectionPolicy.NeedsConfirmation (fresh.Rating)
        && !await confirm (new (ServiceConfirmKind.Stop, name, fresh.Entry?.Consequence, Array.Empty<string> ())))
      return new (ActionOutcome.Failed, Cancelled);

    // The action decides whether dependents exist; `AskDependents` is asked only if it calls back.
    return await stop (s, deps => AskDependents (name, deps));
  }

  /// <summary>
  /// Keeps the service off. The rating is consulted fresh on a worker thread
  /// (<see cref="FreshAsync"/>); the restore point question is passed to the action.
  /// </summary>
  public async Task<ActionResult> KeepOffAsync (ServiceInfo s)
  {
    ArgumentNullException.ThrowIfNull (s);

    var lvl = level ();

    var fresh = await FreshAsync (s);
    string name = NameOf (s, fresh);

    if (!ProtectionPolicy.CanKeepOff (fresh.Rating, lvl))
      return new (ActionOutcome.NotAllowedAtLevel, name);

    // Windows Update is always confirmed, whatever its rating, and gets its own wording.
    bool windowsUpdate = IsWindowsUpdate (s);
    // Windows Update forces the question even when the rating alone would skip it, and uses the
    // `KeepOffWindowsUpdate` wording.
    if ((windowsUpdate || ProtectionPolicy.NeedsConfirmation (fresh.Rating))
        && !await confirm (new (windowsUpdate ? ServiceConfirmKind.KeepOffWindowsUpdate : ServiceConfirmKind.KeepOff,
                                name, fresh.Entry?.Consequence, Array.Empty<string> ())))
      return new (ActionOutcome.Failed, Cancelled);

    // The restore-point and dependents callbacks close over the same shown name, so every question
    // names the service the same way.
    return await keepOff (s,
        point => AskWithoutPoint (name, point),
        deps => AskDependents (name, deps));
  }

  /// <summary>"Stopping X will also stop…" — passed to the action so the dependent queue's security gate is unchanged.</summary>
  private Task<bool> AskDependents (string name, IReadOnlyList<ServiceInfo> deps)
      => confirm (new ServiceConfirm (
          ServiceConfirmKind.Dependents, name, null,
          deps.Select (d => d.DisplayName).ToList ()));

  /// <summary>
  /// The user's last chance to stop before a service is set to <c>Disabled</c> with nothing to put it back from.
  /// </summary>
  /// <remarks>
  /// Unavailable and failure-to-create both reach here: on a plain Windows install System Restore
  /// is off, so without this step Disable would have been silently unusable.
  /// </remarks>
  private Task<bool> AskWithoutPoint (string name, RestorePointResult point)
      => confirm (new ServiceConfirm (point == RestorePointResult.SystemRestoreOff
                                          ? ServiceConfirmKind.NoRestorePointOff
                                          : ServiceConfirmKind.NoRestorePointFailed,
                                      name, null, Array.Empty<string> ()));

  /// <summary>Rates the service again on a worker thread; a rating that fails counts as unknown.</summary>
  private async Task<RatedItem> FreshAsync (ServiceInfo s)
  {
    // `Task.Run` keeps catalog and system lookups off the caller's thread.
    try { return await Task.Run (() => rate (s)); }
    catch (Exception)
    {
      // A null entry makes `NameOf` fall back to the display name and leaves the confirmation with
      // no consequence text.
      return new RatedItem (Rating.Unknown, null, null);
    }
  }

  /// <summary>
  /// The catalog name from the fresh rating when it has one, otherwise the service's display name,
  /// so the list and the dialog name the service the same way.
  /// </summary>
  private static string NameOf (ServiceInfo s, RatedItem fresh)
      => fresh.Entry?.Name is { Length: > 0 } catalogName ? catalogName : s.DisplayName;
}
