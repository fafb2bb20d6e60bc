/*
 * Expenses view code-behind, which only loads its XAML components.
 */
using System.Windows.Controls;

namespace NorvaNor.Desktop.Views;

public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }
}
