/*
 * Sites and settings: ReferenceClient's reads and saves on a fake server, and the ReferenceCache
 * that the desktop falls back to when the server is down.
 */
using System.Net;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sites;
using NorvaNor.Infrastructure.Local;
using NorvaNor.Infrastructure.Sync;

namespace NorvaNor.Tests;

public class ReferenceTests
{
    [Fact]
    public async Task Sites_come_from_the_server_or_null_when_it_is_down()
    {
        // The second argument supplies the access token; null here means the calls go out without
        // one.
        var up = new ReferenceClient(TestSupport.Client(new FakeHandler(_ => TestSupport.Answer(new[] { new Site("s1", "TUN", "Tunis", "Lac 2") }))), () => null);
        Assert.Equal("TUN", Assert.Single((await up.SitesAsync())!).Code);

        // A handler that throws HttpRequestException stands for an unreachable server. Reads then
        // return null, and a save returns the offline message instead of throwing.
        var down = new ReferenceClient(TestSupport.Client(new FakeHandler(_ => throw new HttpRequestException())), () => null);
        Assert.Null(await down.SitesAsync());
        Assert.Null(await down.ExpenseCatalogsAsync());
        Assert.Equal("Serveur injoignable : modification impossible hors ligne.",
            await down.SaveExpenseTypeAsync(null, new(ExpenseScope.Atelier, "Transport", true)));
    }

    [Fact]
    public async Task A_save_sends_the_token_and_returns_the_refusal_message()
    {
        // Saves aimed at /p1 get a 409 with no body; every other request gets a 403 with a code
        // and message body.
        var handler = new FakeHandler(req => req.RequestUri!.AbsolutePath.EndsWith("/p1")
            ? new HttpResponseMessage(HttpStatusCode.Conflict)
            : TestSupport.Answer(new { code = "forbidden", message = "Droit Paramètres requis." }, HttpStatusCode.Forbidden));
        var client = new ReferenceClient(TestSupport.Client(handler), () => "jeton");

        Assert.Equal("Droit Paramètres requis.", await client.SaveExpenseTypeAsync(null, new(ExpenseScope.ShowRoom, "Ménage", true)));
        // A refusal without a readable body falls back to the generic message.
        Assert.Equal("Refusé par le serveur.", await client.SavePaymentMethodAsync("p1", new("Chèque", false, true)));
        // The token from the provider goes out as a Bearer header.
        Assert.Equal("Bearer jeton", handler.Seen[0].Request.Headers.Authorization!.ToString());
        // The scope is serialized by its name, not its number.
        Assert.Contains("\"scope\":\"ShowRoom\"", handler.Seen[0].Body);
        Assert.Equal("/api/v1/settings/payment-methods/p1", handler.Seen[1].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public void The_cache_keeps_the_last_lists_and_falls_back_when_empty()
    {
        var cache = new ReferenceCache(TestSupport.TempStore());
        // An empty store gives no sites and a null save time, and the catalogues come back as the
        // shared Empty instance.
        Assert.Equal((0, null), (cache.Sites().Sites.Count, cache.Sites().Saved));
        Assert.Same(ExpenseCatalogs.Empty, cache.ExpenseCatalogs());

        cache.SaveSites([new Site("s1", "TUN", "Tunis", null)]);
        cache.SaveExpenseCatalogs(new([new("t1", ExpenseScope.Atelier, "Transport", true)], []));

        Assert.Equal("Tunis", Assert.Single(cache.Sites().Sites).Name);
        Assert.NotNull(cache.Sites().Saved);
        // ActiveTypes filters by scope over the saved list, so the saved Atelier type is found
        // there.
        Assert.Equal("Transport", Assert.Single(cache.ExpenseCatalogs().ActiveTypes(ExpenseScope.Atelier)).Name);
    }
}
