/*
 * Keeps keyboard focus in a sensible place when a row moves from one home section to another. The
 * view follows its DataContext, detaching RowMoving from the old HomeViewModel and attaching it to
 * the new one. When focus is inside the moving row, work is deferred until layout settles. Then
 * focus goes to the row's new container if its destination section is open, or else to the header
 * of the section it left. If the window is inactive, the target becomes the window's logical focus
 * instead, so activation restores it there.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FreeMyMemory.Controls;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Views
{
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Kept so the handler can be detached from the previous view model; otherwise an old view
        /// model would keep calling this view.
        /// </summary>
        private HomeViewModel? _vm;

        public HomeView()
        {
            InitializeComponent();
            DataContextChanged += delegate
            {
                if (_vm != null)
                {
                    _vm.RowMoving -= OnRowMoving;
                }

                _vm = DataContext as HomeViewModel;
                if (_vm != null)
                {
                    _vm.RowMoving += OnRowMoving;
                }
            };
        }

        private void OnRowMoving(ItemRowViewModel row, HomeSectionViewModel from, HomeSectionViewModel to)
        {
            // Only act while keyboard focus sits inside the row that is moving.
            Window? win = Window.GetWindow(this);
            // Falls back to the window's logical focus when no element holds keyboard focus, as
            // when the window is inactive.
            if ((Keyboard.FocusedElement ?? (win == null ? null : FocusManager.GetFocusedElement(win))) is not DependencyObject focused
                || !IsInside(focused, row))
            {
                return;
            }

            // Deferred to Loaded priority so the destination section has generated the row's new
            // container before the visual tree is searched.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // A closed destination shows no rows, so the search is skipped and the header of
                // the section left becomes the target.
                ItemRow? replacement = to.IsOpen ? Find<ItemRow>(SectionList, r => r.DataContext == row) : null;
                SectionHeaderButton? header = Find<SectionHeaderButton>(SectionList, h => h.DataContext == from);

                bool active = win?.IsActive ?? false;

                if (active)
                {
                    // Fall back to the moved row, then to the header of the section it left.
                    if (replacement?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)) == true)
                    {
                        return;
                    }

                    header?.Focus();
                }
                else
                {
                    // The window is inactive: set its logical focus so it is restored on activation.
                    IInputElement? want = (replacement == null ? null : Find<ButtonBase>(replacement, static b => b.Focusable && b.IsEnabled && b.IsVisible))
                        ?? header;

                    if (win != null && want is not null)
                    {
                        FocusManager.SetFocusedElement(win, want);
                    }
                }
            }));

            // Walks up the visual parents from the focused element and returns true if any of them
            // is an ItemRow bound to the moving row.
            static bool IsInside(DependencyObject element, ItemRowViewModel row)
            {
                for (DependencyObject? d = element; d != null; d = VisualTreeHelper.GetParent(d))
                {
                    if (d is ItemRow r && r.DataContext == row)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Depth-first, pre-order search that returns the first match, or null if there is
            // none. A child is tested before its descendants, so an outer match wins over one
            // nested inside it.
            static T? Find<T>(DependencyObject root, Func<T, bool> match) where T : DependencyObject
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(root, i);
                    if (child is T t && match(t))
                    {
                        return t;
                    }

                    if (Find<T>(child, match) is { } deeper)
                    {
                        return deeper;
                    }
                }

                return null;
            }
        }
    }
}
