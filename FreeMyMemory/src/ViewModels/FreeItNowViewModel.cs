/*
 * Presents a FreeItNowSession as a dialog: first a checklist of items to close, then a result
 * showing how much memory was freed. Each session item is wrapped in a FreeItemViewModel. On every
 * session Changed event, the affected row (or every row) is refreshed, then all derived properties
 * and command states are raised again. Confirm closes the checked items through the session, and
 * Cancel asks the owner to close the dialog through CloseRequested. An item that needs elevation
 * makes the host offer administrator rights.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FreeMyMemory.Core.Advisor;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.ViewModels
{
    public sealed class FreeItNowViewModel : ObservableObject
    {
        private readonly FreeItNowSession _session;
        private readonly IRowHost _host;

        public FreeItNowViewModel(FreeItNowSession session, ProtectionLevel level, IRowHost host)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _host = host ?? throw new ArgumentNullException(nameof(host));
            LevelName = Text.Level(level);

            Items = new System.Collections.ObjectModel.ObservableCollection<FreeItemViewModel>(
                session.Items.Select(i => new FreeItemViewModel(i, this)));

            // Confirm is enabled only while choosing with at least one item checked, and
            // AsyncRelayCommand also disables it while it runs.
            ConfirmCommand = new AsyncRelayCommand(ConfirmAsync, () => IsChoosing && _session.CheckedCount > 0);
            // Cancel stays disabled while items are closing or being measured.
            CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty), () => !IsBusy);

            session.Changed += OnSessionChanged;
        }

        public event EventHandler? CloseRequested;

        /// <summary>
        /// Answers no to every prompt until the owner replaces it.
        /// </summary>
        public Func<string, bool> ConfirmForceStop { get; set; } = _ => false;

        public System.Collections.ObjectModel.ObservableCollection<FreeItemViewModel> Items { get; }

        public bool HasItems => Items.Count > 0;

        public string LevelName { get; }

        public FreeItNowPhase Phase => _session.Phase;

        public bool IsChoosing => Phase == FreeItNowPhase.Choosing;

        public bool IsResults => !IsChoosing;

        public bool IsBusy => Phase is FreeItNowPhase.Closing or FreeItNowPhase.Measuring;

        /// <summary>
        /// While choosing, the title shows the checked bytes. Any phase other than the three named
        /// ones shows FreedBytes, with null shown as zero.
        /// </summary>
        public string Title => Phase switch
        {
            FreeItNowPhase.Choosing => HasItems
                ? Text.F(Resources.Strings.FreeItNow_Title, Format.Bytes(_session.CheckedBytes))
                : Resources.Strings.FreeItNow_WindowTitle,
            FreeItNowPhase.Closing => Resources.Strings.FreeItNow_Closing,
            FreeItNowPhase.Measuring => Resources.Strings.FreeItNow_Measuring,
            _ => Text.F(Resources.Strings.FreeItNow_Freed, Format.Bytes(_session.FreedBytes ?? 0))
        };

        /// <summary>
        /// ConfirmKey picks the resource from the checked count, which is also passed as the format
        /// argument. A missing resource yields an empty format string.
        /// </summary>
        public string ConfirmText => Text.F(
            Text.Get(FreeItNowText.ConfirmKey(_session.CheckedCount)) ?? "", _session.CheckedCount);

        public bool AnyStillOpen => Items.Any(i => i.ShowForceStop);

        public IAsyncRelayCommand ConfirmCommand { get; }

        public IRelayCommand CancelCommand { get; }

        internal FreeItNowSession Session => _session;

        internal IRowHost Host => _host;

        private Task ConfirmAsync() => _session.CloseCheckedAsync();

        /// <summary>
        /// A null item means the whole session changed, so every row is refreshed; otherwise only
        /// the row wrapping that exact item, matched by reference, is refreshed.
        /// </summary>
        private void OnSessionChanged(FreeItem? item)
        {
            if (item != null)
            {
                Items.FirstOrDefault(i => ReferenceEquals(i.Item, item))?.Refresh();

                if (item.State == FreeItemState.NeedsElevation)
                {
                    _host.OfferAdmin();
                }
            }
            else
            {
                foreach (FreeItemViewModel i in Items)
                {
                    i.Refresh();
                }
            }

            // Every derived property is raised whichever item changed, because the phase and
            // totals can shift with any item.
            OnPropertyChanged(nameof(Phase));
            OnPropertyChanged(nameof(IsChoosing));
            OnPropertyChanged(nameof(IsResults));
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(ConfirmText));
            OnPropertyChanged(nameof(AnyStillOpen));

            // Both commands re-query CanExecute because their conditions read the phase and the
            // checked count.
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
        }
    }
}
