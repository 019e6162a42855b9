/*
 * Tests LoopbackSignIn and ApiClient.ExchangeCodeAsync against a LocalServer that answers as the
 * site's token endpoint. SignInAsync is given a callback with the URL to open; the tests answer it
 * from a background task that reads redirect_port and state from that URL's query and calls the
 * loopback callback as a browser would. Each exchange request the site receives is queued so the
 * tests can check the code, device id and PKCE verifier.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.Tests;

/// <summary>Sign-in through the browser: the loopback wait for the portal's code, and the code's exchange.</summary>
public class CoreSignInTests
{
    /// <summary>
    /// A successful token response whose expiry lies far in the future.
    /// </summary>
    private const string SessionJson = """{"token":"tok","expires":"2099-01-01T00:00:00Z","account":{"id":"7","name":"Aria","discord":true,"tester":false}}""";

    /// <summary>A site whose token endpoint records each exchange and answers with the given status and body.</summary>
    private static LocalServer Site(ConcurrentQueue<JsonElement> exchanges, int status = 200, string body = SessionJson) => new(async ctx =>
    {
        // Any other method or path fails the assertion inside the handler.
        Assert.Equal(("POST", "/api/auth/launcher/token"), (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath));
        using var doc = JsonDocument.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
        // Clone keeps the element usable after the JsonDocument is disposed at the end of the
        // handler.
        exchanges.Enqueue(doc.RootElement.Clone());
        ctx.Response.StatusCode = status;
        await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
    });

    /// <summary>Plays the browser: a stranger guessing the port first, then the portal coming back with <paramref name="answer"/>;
    /// a <paramref name="speculative"/> browser first opens a connection it never sends on.</summary>
    private static async Task<(HttpStatusCode Stranger, HttpResponseMessage Portal)> Browse(Uri url, string answer, bool speculative = false)
    {
        var q = HttpUtility.ParseQueryString(url.Query);
        // The idle client lives until the method returns, keeping its connection open while both
        // requests are made.
        using var idle = new System.Net.Sockets.TcpClient();
        if (speculative) await idle.ConnectAsync(IPAddress.Loopback, int.Parse(q["redirect_port"]!));
        // Redirects are not followed so the test can read the 302 and its Location itself.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        string callback = $"http://127.0.0.1:{q["redirect_port"]}/callback";
        // The wrong state must be turned away with 400 without ending the wait, so the following
        // request with the real state still reaches the launcher.
        var stranger = await browser.GetAsync($"{callback}?state=guessed&code=evil");
        var portal = await browser.GetAsync($"{callback}?state={Uri.EscapeDataString(q["state"]!)}&{answer}");
        return (stranger.StatusCode, portal);
    }

    [Fact]
    public async Task OnlyTheRightStateEndsTheWaitAndItsCodeIsTradedWithTheMatchingVerifier()
    {
        var exchanges = new ConcurrentQueue<JsonElement>();
        using var site = Site(exchanges);
        using var http = new HttpClient();
        Uri? opened = null;
        Task<(HttpStatusCode, HttpResponseMessage)>? browsing = null;

        // Browsing runs on a background task so the callback returns at once and SignInAsync can
        // go on to wait for the callback request.
        var session = await new LoopbackSignIn(new ApiClient(http, site.Origin) { DeviceId = "device-1" }) { Timeout = TimeSpan.FromSeconds(30) }
            .SignInAsync(url => { opened = url; browsing = Task.Run(() => Browse(url, "code=the-code", speculative: true)); }, default);

        Assert.Equal("tok", session.Token);
        var (stranger, portal) = await browsing!;
        Assert.Equal(HttpStatusCode.BadRequest, stranger);
        Assert.Equal(HttpStatusCode.Found, portal.StatusCode);
        // The portal is sent on to the site's done page.
        Assert.Equal(LoopbackSignIn.DoneUrl(site.Origin), portal.Headers.Location);
        var exchange = Assert.Single(exchanges);
        Assert.Equal("the-code", exchange.GetProperty("code").GetString());
        Assert.Equal("device-1", exchange.GetProperty("device_id").GetString());
        // The verifier sent in the exchange must hash to the code_challenge carried by the opened
        // URL, which ties the exchange to this sign-in.
        Assert.Equal(HttpUtility.ParseQueryString(opened!.Query)["code_challenge"], Pkce.Challenge(exchange.GetProperty("code_verifier").GetString()!));
    }

    [Fact]
    public async Task ARefusalInTheBrowserEndsTheWaitAndCancellingStopsIt()
    {
        var exchanges = new ConcurrentQueue<JsonElement>();
        using var site = Site(exchanges);
        using var http = new HttpClient();
        var signIn = new LoopbackSignIn(new ApiClient(http, site.Origin));
        Task<(HttpStatusCode, HttpResponseMessage)>? browsing = null;

        // An error answer in place of a code ends the wait with ApiException, the browser gets 400
        // and no exchange is attempted.
        await Assert.ThrowsAsync<ApiException>(() =>
            signIn.SignInAsync(url => browsing = Task.Run(() => Browse(url, "error=access_denied")), default));
        Assert.Equal(HttpStatusCode.BadRequest, (await browsing!).Item2.StatusCode);
        Assert.Empty(exchanges);

        // With no browser answering, only the token can end the wait; ThrowsAnyAsync also accepts
        // a TaskCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signIn.SignInAsync(_ => { }, cts.Token));
    }

    [Fact]
    public async Task ARefusedExchangeCarriesTheSitesErrorCode()
    {
        var exchanges = new ConcurrentQueue<JsonElement>();
        using var http = new HttpClient();
        using (var refusing = Site(exchanges, 400, """{"error":"invalid_grant","message":"The code has expired."}"""))
        {
            // A 400 with a JSON error body exposes its error value as Code alongside the status.
            var e = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(http, refusing.Origin).ExchangeCodeAsync("c", "v", default));
            Assert.Equal(("invalid_grant", HttpStatusCode.BadRequest), (e.Code, e.Status));
        }
        using (var broken = Site(exchanges, 500, "oops"))
        {
            // A 500 whose body is not JSON leaves Code null and falls back to a general message.
            var e = await Assert.ThrowsAsync<ApiException>(() => new ApiClient(http, broken.Origin).ExchangeCodeAsync("c", "v", default));
            Assert.Null(e.Code);
            Assert.Equal(HttpStatusCode.InternalServerError, e.Status);
            Assert.Equal("Sign-in did not finish. Please try again.", e.Message);
        }
    }
}
