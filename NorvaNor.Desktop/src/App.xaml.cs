/*
 * Starts the app by taking a named mutex to refuse a second instance, then loads the configuration
 * and builds the services. Either the services or an explanatory message goes to the main view
 * model, so the window always opens once the mutex is held.
 */
using System.Windows;
using NorvaNor.Desktop.Config;
using NorvaNor.Desktop.Services;
using NorvaNor.Desktop.ViewModels;

namespace NorvaNor.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced, and so held, for the whole process.
    /// </summary>
    private static Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The Local\ prefix scopes the name to the user session; created is false when another
        // process there already owns it.
        _single = new Mutex(true, @"Local\NorvaNor.Desktop", out var created);
        if (!created)
        {
            MessageBox.Show(
                "NorvaNor est déjà ouvert sur ce poste.",
                "NorvaNor",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        var (config, message) = AppConfig.Load();
        AppServices? services = null;
        // With no config, services stays null and the loader's message is shown instead.
        if (config != null)
        {
            try
            {
                services = new AppServices(config);
            }
            catch (Exception ex)
            {
                // A database failure replaces any loader message, and services stays null for the
                // view model.
                message = "Impossible d'ouvrir la base locale : " + ex.Message;
            }
        }

        var window = new MainWindow { DataContext = new MainViewModel(services, message) };
        MainWindow = window;
        window.Show();
    }
}
