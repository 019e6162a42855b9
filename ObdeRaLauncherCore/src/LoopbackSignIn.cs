using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace ObdeRa.Launcher.Core;

/// <summary>Signs the player in by opening their browser, then catching the code the portal redirects back to on a port this opened.</summary>
/// <remarks>
/// The listener reads the raw request line from a loopback socket; a request that is not a GET is
/// answered and ignored.
/// </remarks>
public sealed class LoopbackSignIn
{
    readonly ApiClient _api;

    public LoopbackSignIn(ApiClient api)
    {
        _api = api;
        Timeout = TimeSpan.FromMinutes(10);
    }

    public TimeSpan Timeout { get; init; }

    /// <summary>The portal address the flow opens, with the loopback port, state and challenge in its query.</summary>
    public static Uri BuildUrl(Uri origin, int port, string state, string challenge) =>
        new Uri(origin, $"/auth/launcher?redirect_port={port}&state={Uri.EscapeDataString(state)}&code_challenge={Uri.EscapeDataString(challenge)}&code_challenge_method=S256");

    /// <summary>Opens the browser, waits for the portal to come back, and trades the code it came back with.</summary>
    public async Task<Session> SignInAsync(Action<Uri> openBrowser, CancellationToken ct)
    {
        // Port 0 lets the system pick any free port; binding to loopback keeps the callback
        // reachable from this machine only.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The finally stops the listener on every way out, including timeout, cancellation and a
        // refused sign-in.
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The verifier never leaves this process until the exchange; only its challenge goes
            // into the browser address.
            var verifier = Pkce.NewVerifier();
            var state = Pkce.NewState();
            openBrowser(BuildUrl(_api.Origin, port, state, Pkce.Challenge(verifier)));
            // Either the caller cancelling or Timeout running out ends the wait; the exchange
            // below uses ct alone, so Timeout does not bound it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            var code = await WaitForCode(listener, state, DoneUrl(_api.Origin), timeout.Token).ConfigureAwait(false);
            return await _api.ExchangeCodeAsync(code, verifier, ct).ConfigureAwait(false);
        }
        finally { listener.Stop(); }
    }

    public static Uri DoneUrl(Uri origin) => new Uri(origin, "/auth/launcher/done");

    /// <summary>Serves requests on one loopback port until the portal has sent back the right state with a code.</summary>
    /// <remarks>
    /// A request that does not carry this flow's state is answered and the listener goes round again, because
    /// anything able to guess the port should not be able to end the wait, and one carrying the right state
    /// but no code is the portal refusing and ends it as one.
    /// </remarks>
    internal static async Task<string> WaitForCode(TcpListener listener, string state, Uri doneUrl, CancellationToken ct)
    {
        while (true)
        {
            // One connection per turn of the loop; it is disposed at the end of the turn, which
            // matches the Connection: close sent back.
            using var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            client.ReceiveTimeout = 5_000;
            // ReceiveTimeout does not bound async reads, so the read gets its own token: a
            // connection that stays idle (a browser's speculative one) is dropped unanswered.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(client.ReceiveTimeout);
            await using var stream = client.GetStream();
            string requestLine;
            try { requestLine = await ReadRequestLine(stream, idle.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            var parts = requestLine?.Split(' ');
            // A connection that sent nothing reads as null and gets the same 400 as any request
            // that is not a GET.
            if (parts is not { Length: >= 2 } || parts[0] != "GET")
            {
                await Respond(stream, 400, Page("That was not a sign-in.", "Return to the launcher and try again."), ct).ConfigureAwait(false);
                continue;
            }
            // The request target is only a path and query, so a fixed loopback origin is put in
            // front just to parse it; a target that does not parse gets the same 404.
            if (!Uri.TryCreate("http://127.0.0.1" + parts[1], UriKind.Absolute, out var callback) || callback.AbsolutePath != "/callback")
            {
                await Respond(stream, 404, Page("Nothing here.", "Return to the launcher."), ct).ConfigureAwait(false);
                continue;
            }
            var query = HttpUtility.ParseQueryString(callback.Query);
            // A request with no state parameter reads as null here.
            if (query["state"] != state)
            {
                await Respond(stream, 400, Page("This sign-in is not the launcher's.", "Start again from the launcher."), ct).ConfigureAwait(false);
                continue;
            }
            // On success the browser is sent on to the portal's own page rather than kept on this local one.
            if (string.IsNullOrEmpty(query["error"]) && !string.IsNullOrEmpty(query["code"]))
                await Redirect(stream, doneUrl, ct).ConfigureAwait(false);
            else
            {
                // The right state with an error or without a code ends the wait at once, rather
                // than leaving the player waiting until Timeout.
                await Respond(stream, 400, Page("Sign-in was cancelled.", "You can close this tab."), ct).ConfigureAwait(false);
                throw new ApiException("Sign-in was cancelled in the browser.");
            }
            return query["code"];
        }
    }

    /// <summary>The request line, and nothing of the rest of it.</summary>
    static async Task<string> ReadRequestLine(NetworkStream stream, CancellationToken ct)
    {
        var buf = new byte[8192];
        var used = 0;
        // Reading stops at the blank line after the headers, a closed connection, or 8192 bytes,
        // whichever comes first; a body is never read.
        while (used < buf.Length)
        {
            var n = await stream.ReadAsync(buf.AsMemory(used), ct).ConfigureAwait(false);
            if (n == 0) break;
            used += n;
            // The whole buffer is decoded each time, so a terminator split across two reads is
            // still found.
            var text = Encoding.ASCII.GetString(buf, 0, used);
            if (text.Contains("\r\n\r\n") || text.Contains("\n\n")) return text.Split('\n')[0].TrimEnd('\r');
        }
        return used > 0 ? Encoding.ASCII.GetString(buf, 0, used).Split('\n')[0].TrimEnd('\r') : null;
    }

    static async Task Respond(NetworkStream stream, int status, string html, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(html);
        // Content-Length counts the UTF-8 bytes, not the characters; any status other than 200 or
        // 404 is labelled Bad Request.
        var header = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request")}\r\n" +
                     $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\n" +
                     "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        // A browser that has already gone away makes the write throw IOException, which is
        // ignored.
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct).ConfigureAwait(false);
            await stream.WriteAsync(body, ct).ConfigureAwait(false);
        }
        catch (IOException) { }   // the browser walking away is the player losing patience, not a failure
    }

    static async Task Redirect(NetworkStream stream, Uri location, CancellationToken ct)
    {
        var raw = "HTTP/1.1 302 Found\r\n" +
                  $"Location: {location.AbsoluteUri}\r\nContent-Length: 0\r\nCache-Control: no-store\r\n" +
                  "Referrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        try { await stream.WriteAsync(Encoding.ASCII.GetBytes(raw), ct).ConfigureAwait(false); }
        catch (IOException) { }
    }

    /// <summary>
    /// Title and line are HTML-encoded, so text holding &lt;, &amp; or quotes shows exactly as
    /// written.
    /// </summary>
    static string Page(string title, string line) =>
        $$"""
        <!doctype html><html lang="en"><head><meta charset="utf-8"><title>Heavenbound: The ObdeRa</title>
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <style>
        html,body{margin:0;height:100%;background:#0b0e17;color:#ece4d2;font-family:"Cormorant Garamond",Garamond,Georgia,serif}
        main{min-height:100%;display:flex;flex-direction:column;align-items:center;justify-content:center;text-align:center;padding:24px;box-sizing:border-box}
        b{font-weight:600;letter-spacing:.42em;font-size:22px;color:#ece4d2}
        i{display:block;width:240px;height:1px;margin:14px auto;background:linear-gradient(90deg,transparent,#d8b061,transparent)}
        small{letter-spacing:.32em;font-size:12px;color:#d8b061}
        h1{font-weight:600;font-size:34px;margin:42px 0 8px}
        p{color:#a39d8f;font-size:19px;margin:0}
        </style></head><body><main><b>HEAVENBOUND</b><i></i><small>THE OBDERA</small>
        <h1>{{WebUtility.HtmlEncode(title)}}</h1><p>{{WebUtility.HtmlEncode(line)}}</p></main></body></html>
        """;

    /// <summary>The pieces of one sign-in attempt.</summary>
    public sealed record Request(Uri BrowserUrl, int Port, string State, string Verifier);
}
