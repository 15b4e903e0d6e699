/*
 * Provides a one-way global demo switch, a per-async-flow override for tests, and the exception
 * raised when code that would change the machine runs while either is set. Service-writing code
 * calls ThrowIfOn before acting. TurnOn never resets, so once it is on, every later check in the
 * process throws.
 */
using System;
using System.Threading;

namespace FreeMyMemory.Core.Demo
{
    /// <summary>Thrown by any service-writing call made while demo mode is on, even if a caller somehow gets past the buttons.</summary>
    public sealed class DemoModeException : InvalidOperationException
    {
        public DemoModeException()
            : base("Demo mode never acts on or writes to this PC.") { }

        public DemoModeException(string what)
            : base("Demo mode never acts on or writes to this PC (" + what + ").") { }

        /// <summary>
        /// Passes the message through as given, without the fixed demo-mode wording the other
        /// constructors add.
        /// </summary>
        public DemoModeException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>One process-wide switch for demo mode. Once turned on it stays on; service-writing code asks <see cref="ThrowIfOn"/> before touching the machine.</summary>
    public static class DemoGuard
    {
        /// <summary>
        /// Held as an int, 0 or 1, so that Interlocked and Volatile can be used on it; nothing sets
        /// it back to 0.
        /// </summary>
        private static int _on;

        /// <summary>True when demo mode is switched on via <see cref="TurnOn"/> OR a test body is running inside <see cref="ForTest"/>.</summary>
        public static bool IsOn => Volatile.Read(ref _on) == 1 || TestScope.Value;

        public static void TurnOn() => Interlocked.Exchange(ref _on, 1);

        /// <summary>Called by every service-writing entry point; throws while demo mode is on.</summary>
        public static void ThrowIfOn(string what)
        {
            if (IsOn) throw new DemoModeException(what);
        }

        // Per-async-flow override. AsyncLocal gives every test its own flow, so two tests running in
        // parallel in the same process can each go down the demo path without racing on, or even seeing,
        // each other - unlike a process-global flip.
        private static readonly AsyncLocal<bool> TestScope = new();

        internal static IDisposable ForTest()
        {
            // Saving the prior value lets nested scopes unwind correctly: an inner scope disposed
            // inside an outer one restores true, not false.
            bool before = TestScope.Value;
            TestScope.Value = true;
            return new Scope(before);
        }

        private sealed class Scope : IDisposable
        {
            private readonly bool _before;
            public Scope(bool before) => _before = before;
            public void Dispose() => TestScope.Value = _before;
        }
    }
}
