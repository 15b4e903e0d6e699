/*
 * Supplies demo implementations of the start-with-Windows, signature and foreground interfaces.
 * They touch nothing on disk and return fixed answers. Only the start-with-Windows flag holds any
 * state, and it lasts only for the life of the object.
 */
using System;
using FreeMyMemory.Core.Actions;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Safety;
using FreeMyMemory.Core.Services;
using FreeMyMemory.Core.SystemInfo;

namespace FreeMyMemory.Core.Demo
{
    /// <summary>The Startup-with-Windows shortcut, in memory instead of a real file under %APPDATA%, so demo mode has nothing to clean up afterwards.</summary>
    public sealed class DemoStartWithWindows : IStartWithWindows
    {
        /// <summary>
        /// Marked volatile so that a toggle made on one thread is seen by reads on another thread
        /// without a lock.
        /// </summary>
        private volatile bool _on;
        public bool IsEnabled() => _on;
        public void Enable() => _on = true;
        public void Disable() => _on = false;
        public bool PointsElsewhere() => false;
        public string? UpdatePath() => null;
        /// <summary>
        /// Leaves state untouched for any command, including null.
        /// </summary>
        public void RestorePath(string? command) { /* demo has no install-type change to key off */ }
    }

    /// <summary>Every process in the demo world reports as not Microsoft-signed.</summary>
    public sealed class DemoSignatures : ISignatureChecker
    {
        public bool IsMicrosoftSigned(string path) => false;
    }

    /// <summary>Reports "nothing external has been in front yet": no last foreground process and no foreground time for any process.</summary>
    public sealed class DemoForeground : IForegroundSource
    {
        public int LastExternalForegroundPid => 0;
        public DateTime? LastForegroundUtc(int pid) => null;
    }
}
