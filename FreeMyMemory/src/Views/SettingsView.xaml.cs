/*
 * Code-behind for the settings page that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
