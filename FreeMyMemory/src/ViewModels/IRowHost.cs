/*
 * A row's link to the shell: the protection level and its changes, the actions, confirmations and
 * messages, the admin offer, hidden-copy closing and growth readings. MainViewModel implements it.
 */
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.ViewModels;

/// <summary>What item rows and the Free it now rows need from the main view model.</summary>
public interface IRowHost
{
    /// <summary>Raised after the protection level changed (rows subscribe weakly by name).</summary>
    event EventHandler ProtectionChanged;

    /// <summary>The protection level in effect.</summary>
    ProtectionLevel Protection { get; }

    /// <summary>The service that carries out row actions.</summary>
    ActionService Actions { get; }

    /// <summary>The account SID the turned-off records are kept under.</summary>
    string StoreSid { get; }

    /// <summary>Whether this copy runs elevated.</summary>
    bool IsAdmin { get; }

    /// <summary>Asks a yes/no question from any thread.</summary>
    Task<bool> ConfirmAsync(string message);

    /// <summary>Offers a restart as administrator.</summary>
    void OfferAdmin();

    /// <summary>Shows a message in the shell's banner.</summary>
    void ShowMessage(string message);

    /// <summary>Closes one hidden copy of an app.</summary>
    Task<HiddenCopyStopResult> CloseHiddenCopyAsync(AppGroup group);

    /// <summary>How the group's memory grew lately, or null when it isn't growing.</summary>
    Growth? GrowthOf(string groupKey);
}
