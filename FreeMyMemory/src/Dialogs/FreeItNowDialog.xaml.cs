/*
 * Hosts the view model as the window's content and connects its close request and force-stop
 * question back to this window. The question is asked through ConfirmDialog with this window as
 * owner.
 */
using System.ComponentModel;
using System.Windows;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Dialogs
{
    /// <summary>One-shot optimisation wizard hosted in a themed modal window that cannot be closed while it is busy.</summary>
    public partial class FreeItNowDialog : Window
    {
        private readonly FreeItNowViewModel _vm;

        public FreeItNowDialog(FreeItNowViewModel vm)
        {
            ArgumentNullException.ThrowIfNull(vm);
            _vm = vm;
            InitializeComponent();
            DataContext = vm;
            vm.CloseRequested += (_, _) => Close();
            vm.ConfirmForceStop = message => ConfirmDialog.Ask(this, message);
            SourceInitialized += (_, _) => Themes.ThemeManager.ApplyTitleBar(this);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Every close is refused while IsBusy is true, including the title-bar button and
            // CloseRequested.
            if (_vm.IsBusy) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
