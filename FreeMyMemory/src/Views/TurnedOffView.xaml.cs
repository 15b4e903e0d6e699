/*
 * Code-behind for the turned-off page that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace FreeMyMemory.Views
{
    public partial class TurnedOffView : UserControl
    {
        public TurnedOffView()
        {
            InitializeComponent();
        }
    }
}
