/*
 * Reads and saves server-held reference data directly over HTTP, bypassing the offline queue.
 * Sites are fetched without credentials, while catalogs and saves go through Authed. Network and
 * timeout failures never escape: reads return null, and saves return null on success or a
 * user-facing message otherwise.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sites;

namespace NorvaNor.Infrastructure.Sync;

// Gestion des référentiels de dépenses : SUR LE SERVEUR, pas en synchronisation.
public sealed class ReferenceClient
{
    public sealed record ExpenseTypeInput(ExpenseScope Scope, string Name, bool Active);

    public sealed record PaymentMethodInput(string Name, bool Active, bool AsksBankDetails);

    /// <summary>
    /// Shape of a refusal body; SendAsync passes its Message on to the user.
    /// </summary>
    private sealed record Problem(string Code, string Message);

    private readonly HttpClient http;
    private readonly Func<string?> accessToken;

    public ReferenceClient(HttpClient http, Func<string?> accessToken)
    {
        this.http = http;
        this.accessToken = accessToken;
    }

    public async Task<IReadOnlyList<Site>?> SitesAsync(CancellationToken ct = default)
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, so a refused
            // request also ends in null, like an outage or malformed JSON.
            return await http.GetFromJsonAsync<List<Site>>("api/v1/sites", Json.Options, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    public async Task<ExpenseCatalogs?> ExpenseCatalogsAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "api/v1/settings/expense-catalogs");
        try
        {
            using var res = await http.SendAsync(req, ct);
            // A non-success status gives null, the same as a network failure or timeout.
            return res.IsSuccessStatusCode
                ? await res.Content.ReadFromJsonAsync<ExpenseCatalogs>(Json.Options, ct)
                : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    // Retourne null si réussi, sinon un message destiné à l'utilisateur.
    public Task<string?> SaveExpenseTypeAsync(string? id, ExpenseTypeInput input, CancellationToken ct = default)
        => SendAsync(
            id is null ? "api/v1/settings/expense-types" : "api/v1/settings/expense-types/" + Uri.EscapeDataString(id),
            input,
            ct);

    /// <summary>
    /// Without an id the body is posted to the collection; with one, the id is escaped so a
    /// character such as a slash stays inside one path segment.
    /// </summary>
    public Task<string?> SavePaymentMethodAsync(string? id, PaymentMethodInput input, CancellationToken ct = default)
        => SendAsync(
            id is null ? "api/v1/settings/payment-methods" : "api/v1/settings/payment-methods/" + Uri.EscapeDataString(id),
            input,
            ct);

    private async Task<string?> SendAsync<T>(string path, T body, CancellationToken ct)
    {
        using var req = Authed(HttpMethod.Post, path);
        req.Content = JsonContent.Create(body, options: Json.Options);
        try
        {
            using var res = await http.SendAsync(req, ct);
            if (res.IsSuccessStatusCode) return null;
            var p = await res.Content.ReadFromJsonAsync<Problem>(Json.Options, ct).ConfigureAwait(false);
            // An empty refusal body or one without a message falls back to the status code, e.g.
            // 409 gives "Refusé par le serveur (409)."
            return p?.Message ?? $"Refusé par le serveur ({(int)res.StatusCode}).";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return "Serveur injoignable : modification impossible hors ligne.";
        }
        catch (JsonException)
        {
            return "Refusé par le serveur.";
        }
    }

    private HttpRequestMessage Authed(HttpMethod m, string path)
    {
        var req = new HttpRequestMessage(m, path);
        // The delegate is asked on every request, so the token current at that moment is used;
        // with null, no Authorization header is sent.
        var token = accessToken();
        if (token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }
}
