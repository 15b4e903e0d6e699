/*
 * Code-behind for the performance page that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using FreeMyMemory.ViewModels;

namespace FreeMyMemory.Views
{
    public partial class PerformanceView : UserControl
    {
        public PerformanceView()
        {
            InitializeComponent();
        }
    }
}
