/*
 * Shows a modal window with a message and either Yes and No or a single OK, and returns true only
 * when Yes closed it. Ask and Tell both go through Show, which builds the dialog, places it over a
 * loaded owner or centres it on screen, and then blocks in ShowDialog until a button sets
 * DialogResult.
 */
using System.Windows;

namespace FreeMyMemory.Dialogs;

/// <summary>The modal yes/no question and plain message box — owned when the owner is loaded, otherwise centred on screen, and themed.</summary>
public partial class ConfirmDialog : Window
{
    private ConfirmDialog(string message, bool question)
    {
        Message = message;
        InitializeComponent();

        if (!question)
        {
            YesButton.Visibility = Visibility.Collapsed;
            // In message mode the only button left is No, relabelled as OK. It keeps IsCancel from
            // the markup, so Escape also closes the dialog, and the result is false either way.
            NoButton.Content = FreeMyMemory.Resources.Strings.Inform_Ok;
        }

        // No is the focused button, so a stray Enter never confirms.
        SourceInitialized += (_, _) => Themes.ThemeManager.ApplyTitleBar(this);
        Loaded += (_, _) => NoButton.Focus();
    }

    public string Message { get; }

    /// <summary>True when the user chose Yes — the question a destructive action asks first.</summary>
    public static bool Ask(Window? owner, string message) => Show(owner, message, question: true);

    /// <summary>A plain message with a single OK.</summary>
    public static void Tell(Window? owner, string message) => Show(owner, message, question: false);

    private static bool Show(Window? owner, string message, bool question)
    {
        var dialog = new ConfirmDialog(message, question);
        if (owner is { IsLoaded: true }) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog returns a nullable bool, and closing from the title bar gives null, which
        // counts as false, the same as No.
        return dialog.ShowDialog() == true;
    }

    private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnNo(object sender, RoutedEventArgs e) => DialogResult = false;
}
