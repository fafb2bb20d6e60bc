/*
 * Signs a user in on the server for one site. LoginAsync posts the e-mail and password and turns a
 * 2xx answer into an online Session. A refusal gives the server's French message, or a fallback
 * with the status code. A network failure, a time-out or a 5xx reply gives ServerUnreachable, so
 * the caller can fall back to the offline credentials.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNor.Infrastructure;

namespace NorvaNor.Desktop.Services;

/// <summary>
/// Session is null unless signed in; Error is set only when the server answered with a refusal.
/// </summary>
public sealed record LoginResult(Session? Session, bool ServerUnreachable, string? Error);

public sealed class AuthClient
{
    private sealed record LoginRequest(string SiteId, string Email, string Password);

    private sealed record LoginAnswer(string Username, string DisplayName, string Role, List<string> Permissions,
        string AccessToken, DateTimeOffset ExpiresUtc);

    /// <summary>
    /// Shape of a refusal body, as ReferenceClient reads it.
    /// </summary>
    private sealed record Problem(string Code, string Message);

    private readonly HttpClient http;

    public AuthClient(HttpClient http)
    {
        this.http = http;
    }

    public async Task<LoginResult> LoginAsync(string siteId, string email, string password, CancellationToken ct = default)
    {
        try
        {
            using var res = await http.PostAsJsonAsync("api/v1/auth/login", new LoginRequest(siteId, email, password), Json.Options, ct);
            // A 5xx means the server is there but cannot answer, which the screen treats like an
            // outage.
            if ((int)res.StatusCode >= 500) return new LoginResult(null, true, null);
            if (res.IsSuccessStatusCode)
            {
                var a = (await res.Content.ReadFromJsonAsync<LoginAnswer>(Json.Options, ct))!;
                return new LoginResult(
                    new Session(siteId, a.Username, a.DisplayName, a.Role, a.Permissions.ToHashSet(), a.AccessToken, a.ExpiresUtc),
                    false, null);
            }
            var p = await res.Content.ReadFromJsonAsync<Problem>(Json.Options, ct);
            return new LoginResult(null, false, p?.Message ?? $"Connexion refusée par le serveur ({(int)res.StatusCode}).");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return new LoginResult(null, true, null);
        }
        catch (JsonException)
        {
            return new LoginResult(null, false, "Connexion refusée par le serveur.");
        }
    }
}
