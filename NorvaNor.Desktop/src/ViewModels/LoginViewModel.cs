/*
 * Drives sign-in for one chosen site. SignInAsync tries the server first. On success it caches the
 * credentials for offline use, stores the session, refreshes the expense catalogs and passes the
 * session to onSignedIn. It falls back to cached credentials only when the server is unreachable,
 * and a rejected online login shows the server's error.
 */
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Sites;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorvaNor.Desktop.ViewModels;

public sealed partial class LoginViewModel(AppServices s, Site site, Action<Session> onSignedIn, Action back, string? email) : ObservableObject
{
    private readonly AppServices _s = s;
    private readonly Action<Session> _onSignedIn = onSignedIn;
    private readonly Action _back = back;
    public Site Site { get; } = site;
    [ObservableProperty] private string _email = email ?? "";
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// The getter is private, so a view can push the typed password in but cannot read it back; it
    /// is emptied after every attempt, successful or not.
    /// </summary>
    public string Password { private get; set; } = "";

    [RelayCommand]
    private async Task SignInAsync()
    {
        Error = null;
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        { Error = "Saisissez votre e-mail et votre mot de passe."; return; }
        Busy = true;
        try
        {
            var login = await _s.Auth.LoginAsync(Site.Id, Email, Password);
            if (login.Session is { } online)
            {
                _s.OfflineCredentials.Remember(Site.Id, Email, Password, online.DisplayName, online.Role, online.Permissions);
                _s.Session = online;
                await _s.RefreshExpenseCatalogsAsync();
                _onSignedIn(online);
                return;
            }
            if (login.ServerUnreachable)
            {
                // Unlike the online branch, this branch does not set _s.Session; MainViewModel's
                // callback sets it when it opens the shell.
                var offline = _s.OfflineCredentials.TryOpen(Site.Id, Email, Password);
                if (offline is not null) { _onSignedIn(offline); return; }
                Error = "Serveur injoignable. La connexion hors ligne n'est possible qu'après une première connexion en ligne sur ce poste (moins de 7 jours).";
                return;
            }
            Error = login.Error;
        }
        finally { Busy = false; Password = ""; }
    }

    [RelayCommand]
    private void Back() => _back();
}
