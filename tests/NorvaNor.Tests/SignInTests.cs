/*
 * Sign-in: AuthClient against a fake server (signed in, refused with the server's message,
 * unreachable), and the offline credentials kept after an online sign-in.
 */
using System.Net;
using NorvaNor.Desktop.Services;
using NorvaNor.Infrastructure.Crypto;

namespace NorvaNor.Tests;

public class SignInTests
{
    [Fact]
    public async Task Login_turns_the_answer_into_an_online_session()
    {
        // The fields match LoginAnswer in camelCase. The permission names must be Permission
        // values for Session.Can to grant them.
        var handler = new FakeHandler(_ => TestSupport.Answer(new
        {
            username = "ali@boutique.tn", displayName = "Ali", role = "comptoir", permissions = new[] { "CatalogRead", "ExpensesCreate" },
            accessToken = "jeton", expiresUtc = DateTimeOffset.UtcNow.AddHours(8),
        }));

        var login = await new AuthClient(TestSupport.Client(handler)).LoginAsync("s1", "ali@boutique.tn", "secret");

        Assert.False(login.ServerUnreachable);
        // A 2xx answer gives an online session carrying the token, with the site taken from the
        // call, not from the answer.
        Assert.Equal(("s1", "Ali", "jeton", false), (login.Session!.SiteId, login.Session.DisplayName, login.Session.AccessToken, login.Session.IsOffline));
        Assert.True(login.Session.Can(NorvaNor.Domain.Security.Permission.ExpensesCreate));
        Assert.Equal("/api/v1/auth/login", handler.Seen[0].Request.RequestUri!.AbsolutePath);
        // Json.Options writes camelCase names, so the request body carries "siteId".
        Assert.Contains("\"siteId\":\"s1\"", handler.Seen[0].Body);
    }

    [Fact]
    public async Task Login_refused_gives_the_server_message_and_unreachable_gives_the_flag()
    {
        var refused = await new AuthClient(TestSupport.Client(new FakeHandler(_ => TestSupport.Answer(
            new { code = "bad_credentials", message = "E-mail ou mot de passe incorrect." }, HttpStatusCode.Unauthorized))))
            .LoginAsync("s1", "ali@boutique.tn", "faux");
        // A 401 with a problem body is a refusal, not an outage: no session, no unreachable flag,
        // and the server's own message as Error.
        Assert.Equal((null, false, "E-mail ou mot de passe incorrect."), (refused.Session, refused.ServerUnreachable, refused.Error));

        // A thrown HttpRequestException and a 503 must both set ServerUnreachable, the second one
        // through the 5xx check in LoginAsync.
        foreach (var server in new Func<HttpRequestMessage, HttpResponseMessage>[]
                 { _ => throw new HttpRequestException(), _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) })
        {
            var down = await new AuthClient(TestSupport.Client(new FakeHandler(server))).LoginAsync("s1", "ali@boutique.tn", "secret");
            Assert.True(down.ServerUnreachable);
            Assert.Null(down.Session);
        }
    }

    [Fact]
    public void Offline_credentials_open_only_with_the_right_password_on_the_same_site()
    {
        var store = TestSupport.TempStore();
        var credentials = new OfflineCredentials(store, new TestProtector());
        credentials.Remember("s1", "ali@boutique.tn", "secret", "Ali", "comptoir", ["CatalogRead", "ExpensesCreate"]);

        // A leading space and capitals in the e-mail still open the entry, because Key trims the
        // e-mail and lower-cases it. The session is offline because it has no token.
        var session = credentials.TryOpen("s1", " Ali@Boutique.tn", "secret");
        Assert.Equal(("s1", "Ali", "comptoir", true), (session!.SiteId, session.DisplayName, session.Role, session.IsOffline));
        // Permissions is a set, so it is sorted before comparing.
        Assert.Equal(["CatalogRead", "ExpensesCreate"], session.Permissions.Order());
        // A wrong password, another site and another e-mail each give null. The site and e-mail
        // are part of the state key, so the last two find no entry at all.
        Assert.Null(credentials.TryOpen("s1", "ali@boutique.tn", "faux"));
        Assert.Null(credentials.TryOpen("s2", "ali@boutique.tn", "secret"));
        Assert.Null(credentials.TryOpen("s1", "autre@boutique.tn", "secret"));
        // Unwrapping the stored value shows only the salted hash and the profile, never the
        // password text.
        Assert.DoesNotContain("secret", new TestProtector().Unprotect(store.GetState("offline_login:s1:ali@boutique.tn")!));
    }

    /// <summary>DPAPI exists only on Windows; this reversible wrapping stands in for it here.</summary>
    sealed class TestProtector : ISecretProtector
    {
        /// <summary>
        /// Protect adds a prefix to the base64url text, and Unprotect removes as many characters as
        /// the prefix has before decoding.
        /// </summary>
        public string Protect(string plaintext) => "protégé:" + Base64Url.EncodeText(plaintext);
        public string Unprotect(string protectedBase64) =>
            System.Text.Encoding.UTF8.GetString(Base64Url.Decode(protectedBase64["protégé:".Length..]));
    }
}
