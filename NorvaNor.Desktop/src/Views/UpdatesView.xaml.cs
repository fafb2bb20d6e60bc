/*
 * Code-behind for the updates view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NorvaNor.Desktop.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView() => InitializeComponent();
}
