/*
 * Shows a message with optional action, secondary and dismiss buttons, each shown or hidden by a
 * read-only Has flag. Every string and command property is registered through Register, whose
 * change callback runs Update, so the flags are recomputed whenever text or a command is assigned,
 * in any order. The markup binds each button's Visibility to its flag, so a button with text but
 * no command, or a command but no text, stays collapsed. Tone is outside that path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FreeMyMemory.Core.Safety;

namespace FreeMyMemory.Controls;

/// <summary>The full-width note with a message, up to two action buttons and an optional dismiss button.</summary>
public partial class Banner : UserControl
{
    /// <summary>
    /// Message also goes through Register, so changing it runs Update too, even though no flag
    /// depends on it.
    /// </summary>
    public static readonly DependencyProperty MessageProperty = Register<string>(nameof(Message));
    public static readonly DependencyProperty ActionTextProperty = Register<string>(nameof(ActionText));
    public static readonly DependencyProperty ActionCommandProperty = Register<ICommand>(nameof(ActionCommand));
    public static readonly DependencyProperty SecondaryTextProperty = Register<string>(nameof(SecondaryText));
    public static readonly DependencyProperty SecondaryCommandProperty = Register<ICommand>(nameof(SecondaryCommand));
    public static readonly DependencyProperty DismissCommandProperty = Register<ICommand>(nameof(DismissCommand));
    /// <summary>
    /// Tone uses a plain registration without the Update callback because no flag reads it, and it
    /// defaults to Warn.
    /// </summary>
    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(nameof(Tone),
        typeof(BadgeTone), typeof(Banner), new PropertyMetadata(BadgeTone.Warn));

    /// <summary>
    /// The keys stay private so only Update can set the flags, while the public DependencyProperty
    /// fields below let the markup bind to them.
    /// </summary>
    private static readonly DependencyPropertyKey HasActionKey = RegisterReadOnly(nameof(HasAction));
    private static readonly DependencyPropertyKey HasSecondaryKey = RegisterReadOnly(nameof(HasSecondary));
    private static readonly DependencyPropertyKey HasDismissKey = RegisterReadOnly(nameof(HasDismiss));
    public static readonly DependencyProperty HasActionProperty = HasActionKey.DependencyProperty;
    public static readonly DependencyProperty HasSecondaryProperty = HasSecondaryKey.DependencyProperty;
    public static readonly DependencyProperty HasDismissProperty = HasDismissKey.DependencyProperty;

    public Banner() => InitializeComponent();

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string? ActionText
    {
        get => (string?)GetValue(ActionTextProperty);
        set => SetValue(ActionTextProperty, value);
    }

    public ICommand? ActionCommand
    {
        get => (ICommand?)GetValue(ActionCommandProperty);
        set => SetValue(ActionCommandProperty, value);
    }

    public string? SecondaryText
    {
        get => (string?)GetValue(SecondaryTextProperty);
        set => SetValue(SecondaryTextProperty, value);
    }

    public ICommand? SecondaryCommand
    {
        get => (ICommand?)GetValue(SecondaryCommandProperty);
        set => SetValue(SecondaryCommandProperty, value);
    }

    /// <summary>The note's dismiss command; the dismiss button shows only while one is set.</summary>
    public ICommand? DismissCommand
    {
        get => (ICommand?)GetValue(DismissCommandProperty);
        set => SetValue(DismissCommandProperty, value);
    }

    public BadgeTone Tone
    {
        get => (BadgeTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public bool HasAction => (bool)GetValue(HasActionProperty);

    public bool HasSecondary => (bool)GetValue(HasSecondaryProperty);

    public bool HasDismiss => (bool)GetValue(HasDismissProperty);

    /// <summary>A dependency property whose every change re-derives the Has* flags.</summary>
    private static DependencyProperty Register<T>(string name) where T : class =>
        DependencyProperty.Register(name, typeof(T), typeof(Banner),
            new PropertyMetadata(null, (d, _) => ((Banner)d).Update()));

    /// <summary>A derived fact the template decides on — never set from outside, and read where it is set.</summary>
    private static DependencyPropertyKey RegisterReadOnly(string name) =>
        DependencyProperty.RegisterReadOnly(name, typeof(bool), typeof(Banner), new PropertyMetadata(false));

    /// <summary>Derived from what the note was handed: a button shows only when it has both text and a command.</summary>
    private void Update()
    {
        // For example, ActionText "Undo" with a null ActionCommand gives false, and assigning the
        // command later runs this again and turns the flag true.
        SetValue(HasActionKey, !string.IsNullOrEmpty(ActionText) && ActionCommand != null);
        SetValue(HasSecondaryKey, !string.IsNullOrEmpty(SecondaryText) && SecondaryCommand != null);
        // The dismiss button's content is fixed in the markup, so the command alone decides
        // whether it shows.
        SetValue(HasDismissKey, DismissCommand != null);
    }
}
