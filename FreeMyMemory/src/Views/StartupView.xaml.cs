/*
 * Code-behind for the startup page that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Views
{
    public partial class StartupView : UserControl
    {
        public StartupView()
        {
            InitializeComponent();
        }
    }
}
