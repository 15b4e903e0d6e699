/*
 * Tracks whether the page and its window are shown, and holds one flag whose changes go first to
 * the page through the apply callback and then to Changed listeners. The flag can be true only
 * while both are shown, and hiding either one forces it back to false.
 */
namespace FreeMyMemory.Core.Pages;

/// <summary>
/// The pause flag of a monitoring page: it can be true only while the page and
/// its window are shown, and hiding either one clears it.
/// </summary>
public sealed class PauseController
{
    private readonly Action<bool> _apply;
    private bool _paused;
    /// <summary>
    /// The page starts as not shown, so setting IsPaused to true does nothing until PageShown(true)
    /// has been called.
    /// </summary>
    private bool _pageShown;
    private bool _windowShown = true;

    /// <exception cref="ArgumentNullException"/>
    public PauseController(Action<bool> apply)
    {
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
    }

    /// <summary>Raised only when the paused state actually changes.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// False while the page is off-screen or the window is minimized. Setting
    /// the same value is a no-op; a change reaches the page before <see cref="Changed"/>.
    /// </summary>
    public bool IsPaused
    {
        get => _paused;
        set
        {
            // For example, with the window minimized, setting true stores false. If the flag was
            // already false, apply and Changed are both skipped.
            var effective = value && _pageShown && _windowShown;
            if (effective == _paused)
            {
                return;
            }

            _paused = effective;
            _apply(effective);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <remarks>
    /// Together with <see cref="WindowShown"/> this is NOT transition-gated: it
    /// acts on every call, not only when the shown state changes.
    /// </remarks>
    public void PageShown(bool shown)
    {
        // Showing only records the state and never sets the flag to true, so the caller has to set
        // IsPaused again once the page or window comes back.
        _pageShown = shown;
        if (!shown)
        {
            IsPaused = false;
        }
    }

    /// <summary>Window in/out. Like <see cref="PageShown"/>, this is not transition-gated.</summary>
    public void WindowShown(bool shown)
    {
        _windowShown = shown;
        if (!shown)
        {
            IsPaused = false;
        }
    }
}
