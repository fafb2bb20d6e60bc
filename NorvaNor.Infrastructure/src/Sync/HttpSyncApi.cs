/*
 * Talks HTTP to the sync server to pull catalogue changes and push queued local changes. Both
 * calls go through SendAsync, which reads the access token from the delegate on each request.
 * SendAsync turns transport failures and 5xx replies into ServerUnavailableException and a 401
 * into SessionExpiredException, so callers can tell an outage from an expired session. Request and
 * response bodies use the shared Json options.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using NorvaNor.Domain.Catalog;
using NorvaNor.Domain.Sync;

namespace NorvaNor.Infrastructure.Sync;

/// <summary>
/// Implémentation HTTP du contrat de sync. Le Bearer est fourni par un délégué (le proactif wrapper
/// peut alors renouveler l'access token sous le capot sans changer cette classe).
/// </summary>
public sealed class HttpSyncApi : ISyncApi
{
    private readonly HttpClient _http;
    /// <summary>
    /// Called once per request, so a token renewed elsewhere is picked up without rebuilding this
    /// class. A null return sends the request without an Authorization header.
    /// </summary>
    private readonly Func<string?> _accessToken;

    public HttpSyncApi(HttpClient http, Func<string?> accessToken)
    {
        _http = http;
        _accessToken = accessToken;
    }

    public async Task<CatalogPage> PullCatalogAsync(string siteId, long cursor, int limit, CancellationToken ct)
    {
        // The site id is escaped into the path, and the cursor and limit go in the query. The
        // returned page's NextCursor and HasMore are handed back to the caller as they are.
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"api/v1/sites/{Uri.EscapeDataString(siteId)}/catalog/changes?cursor={cursor}&limit={limit}");
        var res = await SendAsync(req, ct);
        return (await res.Content.ReadFromJsonAsync<CatalogPage>(Json.Options, ct))!;
    }

    public async Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushItem> batch, CancellationToken ct)
    {
        // The whole batch is posted as one JSON array, and the reply is read as a list of
        // PushResult.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/sync/push")
        {
            Content = JsonContent.Create(batch, options: Json.Options)
        };
        var res = await SendAsync(req, ct);
        return (await res.Content.ReadFromJsonAsync<List<PushResult>>(Json.Options, ct))!;
    }

    /// <summary>
    /// Distingue « session expirée » (401 persistant — le wrapper proactif s'en charge avant) de
    /// « serveur injoignable », pour ne pas confondre les deux côté opérateur.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        var token = _accessToken();
        if (token is not null) { req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); }

        HttpResponseMessage res;
        // Cancellation through ct also raises TaskCanceledException, so it too surfaces as
        // ServerUnavailableException.
        try { res = await _http.SendAsync(req, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new ServerUnavailableException("Serveur injoignable.", e);
        }

        // A 401 is checked before the generic status handling, so an expired session is never
        // reported as an outage.
        if (res.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new SessionExpiredException("Session expirée : reconnectez-vous pour synchroniser.");
        }
        // Any 5xx reply, for example 503, means the server answered but failed, and it is reported
        // as unavailable.
        if ((int)res.StatusCode >= 500)
        {
            throw new ServerUnavailableException($"Erreur serveur ({(int)res.StatusCode}).");
        }
        // Other non-success codes, such as 400 or 404, throw HttpRequestException here and bypass
        // both custom exceptions.
        res.EnsureSuccessStatusCode();
        return res;
    }
}

/// <summary>
/// One page of catalogue changes, with the cursor to send on the next pull and whether more pages
/// remain.
/// </summary>
public sealed record CatalogPage(IReadOnlyList<Article> Changes, long NextCursor, bool HasMore);

/// <summary>Élément à pousser ; le serveur ne fait confiance qu'à <see cref="SchemaVersion"/> explicite.</summary>
public sealed record PushItem(Guid OperationId, string SiteId, string Kind, string PayloadJson, DateTimeOffset CreatedUtc, int SchemaVersion);

public sealed class ServerUnavailableException : Exception
{
    /// <summary>
    /// The inner exception is set when a transport failure caused the outage and left null for 5xx
    /// replies.
    /// </summary>
    public ServerUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class SessionExpiredException : Exception
{
    /// <summary>
    /// Raised only for 401 replies, so it never carries an inner exception.
    /// </summary>
    public SessionExpiredException(string message) : base(message) { }
}
