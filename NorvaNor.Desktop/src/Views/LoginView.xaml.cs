/*
 * Login view code-behind that copies the password into the view model and sets the first focus.
 */
using System.Windows;
using System.Windows.Controls;
using NorvaNor.Desktop.ViewModels;

namespace NorvaNor.Desktop.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound in WPF, so each change is pushed by hand.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm)
            vm.Password = Pwd.Password;
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Loaded += (_, _) =>
        {
            if (string.IsNullOrEmpty(UserBox.Text)) UserBox.Focus();
            else Pwd.Focus();
        };
        // A newly attached view model starts with an empty password box.
        DataContextChanged += (_, _) => Pwd.Clear();
    }
}
