/*
 * Drives the apps page by forwarding every snapshot from MainViewModel into a GroupListViewModel.
 * It also exposes the pause state that it shares with the other pages. The list is active only
 * while the page is shown.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.ViewModels
{
    public sealed class AppsViewModel : ObservableObject, IPage
    {
        private readonly Core.Pages.PauseController _pause;

        public AppsViewModel(MainViewModel main)
        {
            ArgumentNullException.ThrowIfNull(main);
            _pause = main.Pause;
            List = new GroupListViewModel(main, true);

            main.SnapshotArrived += (_, s) => List.OnSnapshot(s);
            // Pausing from anywhere else must also update this page's toggle.
            _pause.Changed += (_, _) => OnPropertyChanged(nameof(IsPaused));
        }

        public GroupListViewModel List { get; }

        public bool IsPaused { get => _pause.IsPaused; set { _pause.IsPaused = value; OnPropertyChanged(); } }

        public void OnShown() => List.IsActive = true;
        public void OnHidden() => List.IsActive = false;
    }
}
