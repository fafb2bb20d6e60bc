/*
 * Sync queue view code-behind, which only loads its XAML components.
 */
using System.Windows.Controls;

namespace NorvaNor.Desktop.Views;

public partial class SyncQueueView : UserControl
{
    public SyncQueueView()
    {
        InitializeComponent();
    }
}
