/*
 * Describes one startup entry by its source, scope, command, resolved path and payload, and its
 * enabled, default and policy flags. It also defines the error raised when a startup change is
 * undone.
 */
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Core.Startup;

public sealed record StartupEntry(
    string Id,
    StartupSource Source,
    string Name,
    string Command,
    string? ExePath,
    string? Publisher,
    bool Enabled,
    DateTime? DisabledAtUtc,
    StartupScope Scope = StartupScope.AllUsers,
    string? LauncherPayload = null,
    bool OffByDefault = false,
    bool BlockedByPolicy = false);

/// <summary>A startup change did not stick; this type only names the condition.</summary>
public sealed class StartupChangeRevertedException : InvalidOperationException
{
    /// <summary>
    /// This fixed message is always the one the exception carries and points users to the Settings
    /// page instead.
    /// </summary>
    public const string DefaultMessage =
        "Windows didn't allow this — use Settings → Apps → Startup";

    public StartupChangeRevertedException() : base(DefaultMessage) { }
}
