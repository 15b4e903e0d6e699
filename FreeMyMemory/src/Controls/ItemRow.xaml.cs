/*
 * The popup's IsOpen is bound two-way to the toggle, so unchecking the toggle in the click handler
 * closes the menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace FreeMyMemory.Controls;

/// <summary>A row with a drop-down menu of more actions; clicking any button in the menu closes it.</summary>
public partial class ItemRow : UserControl
{
    public ItemRow() => InitializeComponent();

    private void OnMenuClick(object sender, RoutedEventArgs e) => MoreToggle.IsChecked = false;
}
