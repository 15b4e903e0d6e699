/*
 * Code-behind for the group list control that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace FreeMyMemory.Views
{
    public partial class GroupListView : UserControl
    {
        public GroupListView()
        {
            InitializeComponent();
        }
    }
}
