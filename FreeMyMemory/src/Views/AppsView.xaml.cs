/*
 * Code-behind for the apps page that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Views
{
    public partial class AppsView : UserControl
    {
        public AppsView()
        {
            InitializeComponent();
        }
    }
}
