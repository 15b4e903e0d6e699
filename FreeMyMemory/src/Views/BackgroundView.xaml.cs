/*
 * Code-behind for the background page that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace FreeMyMemory.Views
{
    public partial class BackgroundView : UserControl
    {
        public BackgroundView()
        {
            InitializeComponent();
        }
    }
}
