/*
 * Site chooser view code-behind, which only loads its XAML components.
 */
using System.Windows.Controls;

namespace NorvaNor.Desktop.Views;

public partial class SiteChooserView : UserControl
{
    public SiteChooserView()
    {
        InitializeComponent();
    }
}
