/*
 * Main window code-behind, which only loads its XAML-defined components.
 */
using System.Windows;

namespace NorvaNor.Desktop;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
