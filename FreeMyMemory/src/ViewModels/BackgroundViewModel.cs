/*
 * Drives the background page, which holds a virtual machine block and two tabs, one for processes
 * and one for services. Each snapshot updates the virtual machines and the process list; the
 * services tab gets no snapshot here. One search text filters both lists. Only the selected tab's
 * list is active, and only while the page is shown.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.ViewModels
{
    public sealed class BackgroundViewModel : ObservableObject, IPage
    {
        public VirtualPcBlock VirtualPcs { get; } = new();

        public BackgroundViewModel(MainViewModel main)
        {
            ArgumentNullException.ThrowIfNull(main);

            Processes = new GroupListViewModel(main, false);
            Services = new ServicesTabViewModel(main);

            main.SnapshotArrived += (_, s) =>
            {
                VirtualPcs.Apply(s.VirtualPcs);
                Processes.OnSnapshot(s);
            };

            // Seeds the virtual machine block from a snapshot that arrived before this page
            // existed. The process list is not seeded and waits for the next snapshot.
            if (main.LatestSnapshot is { } seed)
            {
                VirtualPcs.Apply(seed.VirtualPcs);
            }
        }

        public GroupListViewModel Processes { get; }

        public ServicesTabViewModel Services { get; }

        public bool IsProcessesTab
        {
            get => !_isServicesTab;
            // Setting false does nothing, so the two tabs act like a radio pair: only selecting a
            // tab switches away from the other one.
            set
            {
                if (value)
                {
                    IsServicesTab = false;
                }
            }
        }

        private bool _isServicesTab;

        public bool IsServicesTab
        {
            get => _isServicesTab;
            set
            {
                if (!SetProperty(ref _isServicesTab, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(IsProcessesTab));
                // Switching tabs moves the active flag to the newly visible list.
                Activate();
            }
        }

        private string _search = "";

        public string Search
        {
            get => _search;
            set
            {
                // Null is stored as an empty string, so the lists never receive a null search.
                if (!SetProperty(ref _search, value ?? ""))
                {
                    return;
                }

                // One search field filters both lists.
                Processes.Search = _search;
                Services.Search = _search;
            }
        }

        private bool _shown;

        public void OnShown() { _shown = true; Activate(); }
        public void OnHidden() { _shown = false; Activate(); }

        private void Activate()
        {
            // For example, shown with services selected gives Processes off and Services on, while
            // hidden turns both off.
            Processes.IsActive = _shown && !_isServicesTab;
            Services.IsActive = _shown && _isServicesTab;
        }
    }
}
