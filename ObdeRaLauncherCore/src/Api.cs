using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// A failed request, with the HTTP status and error code when the server gave them.
/// </summary>
public sealed class ApiException(string message, HttpStatusCode? status = null, string? code = null) : Exception(message)
{
    /// <summary>
    /// Null when no HTTP status came with the failure. Check for null before comparing codes.
    /// </summary>
    public HttpStatusCode? Status { get; } = status;
    /// <summary>
    /// Null when the server sent no error code. Branching on it must allow for that.
    /// </summary>
    public string? Code { get; } = code;
}

/// <summary>A signed-in account, taken verbatim from the server.</summary>
public sealed record Account(
    [property: JsonPropertyName("id")] JsonElement Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("discord")] bool Discord,
    [property: JsonPropertyName("tester")] bool Tester)
{
    /// <summary>
    /// The launcher being switched off for everyone but staff, and this account is
    /// not staff.
    /// </summary>
    public static bool HeldByMaintenance(GameStatus status, Account? account)
        => status.Maintenance.On && account?.IsStaff != true;

    /// <summary>
    /// Read outside the constructor, so a missing role stays null and grants nothing. Only "owner"
    /// and "staff" count, in any letter case. Any other value leaves the badge to the tester flag.
    /// </summary>
    [JsonPropertyName("role")] public string? Role { get; init; }
    /// <summary>
    /// Left out of the JSON, this stays false. Then only the role can make the account staff. While
    /// maintenance is on, such an account is held out like any player. The flag alone is enough for
    /// staff, whatever the role says.
    /// </summary>
    [JsonPropertyName("staff")] public bool Staff { get; init; }

    /// <summary>The account holds the owner role.</summary>
    public bool IsOwner => string.Equals(Role, "owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Staff, meaning anyone who may work the site: flagged as staff, holding the
    /// staff role, or the owner.
    /// </summary>
    public bool IsStaff => Staff || IsOwner || string.Equals(Role, "staff", StringComparison.OrdinalIgnoreCase);

    /// <summary>The badge shown beside the name.</summary>
    public string RoleLabel => IsOwner ? "OWNER" : IsStaff ? "STAFF" : Tester ? "TESTER" : "TRAVELLER";

    /// <summary>The numeric Discord id as text, for display.</summary>
    public string? IdText => Id.ValueKind switch
    {
        JsonValueKind.String => Id.GetString(),
        _ => Id.GetRawText()
    };
}

/// <summary>
/// A signed-in session, held exactly as the server issued it.
/// </summary>
public sealed record Session(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("expires")] string Expires,
    [property: JsonPropertyName("account")] Account Account)
{
    /// <summary>True once the server's expiry has passed. An unreadable expiry does not count as expired.</summary>
    public bool Expired(DateTimeOffset now)
        => DateTimeOffset.TryParse(Expires, out var at) && at <= now;
}

/// <summary>One patch note, kept whole so it can be read back out verbatim.</summary>
public sealed record NewsItem(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("published")] string Published,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("image")] string? Image,
    [property: JsonPropertyName("tags")] List<string>? Tags)
{
    /// <summary>
    /// Two lists hold the same items: every field but <see cref="Tags"/> through the
    /// record's equality, and the tags compared by hand, because a list inside a
    /// record makes the equality the compiler writes compare references.
    /// </summary>
    public static bool SameList(IReadOnlyList<NewsItem> a, IReadOnlyList<NewsItem> b)
        => a.Count == b.Count
        && a.Zip(b).All(p => p.First with { Tags = null } == p.Second with { Tags = null }
            && (p.First.Tags ?? []).SequenceEqual(p.Second.Tags ?? []));
}

/// <summary>The news feed as the site serves it.</summary>
internal sealed record NewsList([property: JsonPropertyName("items")] List<NewsItem> Items);

/// <summary>
/// The site's launcher API, under <c>/api/</c> on the origin. Every failure, a refused request or no
/// connection at all, comes out as an <see cref="ApiException"/>; the site's error body is
/// <c>{"error": code, "message": text}</c>.
/// </summary>
public sealed class ApiClient(HttpClient http, Uri origin)
{
    public Uri Origin { get; } = origin;
    public HttpClient Http { get; } = http;

    /// <summary>This copy's id, sent with every call once it is set.</summary>
    public string? DeviceId { get; set; }

    /// <summary>
    /// The site's calls get a short overall timeout; downloads (<paramref name="site"/> false) run
    /// as long as they need and are ended by their own tokens.
    /// </summary>
    public static HttpClient NewHttp(string version, bool site)
    {
        var http = new HttpClient
        {
            Timeout = site ? TimeSpan.FromSeconds(30) : Timeout.InfiniteTimeSpan,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ObdeRaLauncher/" + version);
        return http;
    }

    public async Task<GameStatus> GameStatusAsync() =>
        GameStatus.Parse(await TextAsync(HttpMethod.Get, "api/launcher/status").ConfigureAwait(false));

    /// <summary>The manifest text of one channel, exactly as served, for ManifestReader.</summary>
    public Task<string> ManifestAsync(string channel) =>
        TextAsync(HttpMethod.Get, "api/launcher/manifest?channel=" + Uri.EscapeDataString(channel));

    public async Task<List<NewsItem>> NewsAsync(int limit) =>
        Json<NewsList>(await TextAsync(HttpMethod.Get, $"api/news?limit={limit}").ConfigureAwait(false)).Items ?? [];

    public async Task<NewsPost> NewsPostAsync(string slug)
    {
        var json = await TextAsync(HttpMethod.Get, "api/news/" + Uri.EscapeDataString(slug)).ConfigureAwait(false);
        try { return NewsBlocks.ParsePost(json); }
        catch (Exception e) when (e is FormatException or JsonException) { throw new ApiException("The post could not be read."); }
    }

    /// <summary>The account behind a session, or null when the site no longer knows it.</summary>
    public async Task<Account?> MeAsync(string token)
    {
        try
        {
            return Json<Account>(await TextAsync(HttpMethod.Get, "api/me", token).ConfigureAwait(false));
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.Unauthorized)
        {
            return null;
        }
    }

    public async Task<string> GameTicketAsync(string token) =>
        Json<Ticket>(await TextAsync(HttpMethod.Post, "api/launcher/ticket", token, "{}").ConfigureAwait(false)).Value;

    /// <summary>Trades the code the browser came back with, and the PKCE verifier, for a session.</summary>
    public async Task<Session> ExchangeCodeAsync(string code, string verifier, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string?>
        {
            ["code"] = code, ["code_verifier"] = verifier, ["device_id"] = DeviceId,
        });
        string json;
        try
        {
            json = await TextAsync(HttpMethod.Post, "api/auth/launcher/token", null, body, ct).ConfigureAwait(false);
        }
        catch (ApiException e) when (e.Code is null)
        {
            throw new ApiException("Sign-in did not finish. Please try again.", e.Status);
        }
        var session = Json<Session>(json);
        return session.Token is { Length: > 0 } && session.Account is not null
            ? session : throw new ApiException("Sign-in did not finish. Please try again.");
    }

    /// <summary>Sends a report; the answer is the number the site gave it.</summary>
    public async Task<long> SendBugAsync(string token, BugReport report) =>
        Json<Created>(await TextAsync(HttpMethod.Post, "api/reports", token, report.ToJson()).ConfigureAwait(false)).Id;

    public async Task<StatsSend> SendPlayStatsAsync(PlaySession session)
    {
        using var request = Request(HttpMethod.Post, "api/play-stats", null, session.ToJson());
        using var response = await Send(request, default).ConfigureAwait(false);
        return PlayStatsQueue.Classify(response.StatusCode);
    }

    /// <summary>The incident the site reports now, or null when all is well.</summary>
    public async Task<SiteIncident?> SiteIncidentAsync() =>
        SiteIncident.Parse(await TextAsync(HttpMethod.Get, "api/incident").ConfigureAwait(false));

    /// <summary>
    /// Changed is false when the site has no art (404); Art is null too when its document is not
    /// usable.
    /// </summary>
    public async Task<(bool Changed, LauncherArt? Art)> LauncherArtAsync()
    {
        try
        {
            return (true, LauncherArt.Parse(await TextAsync(HttpMethod.Get, "api/launcher/art").ConfigureAwait(false), Origin));
        }
        catch (ApiException e) when (e.Status == HttpStatusCode.NotFound)
        {
            return (false, null);
        }
    }

    /// <summary>The art's picture, refused past <see cref="ArtCache.MaxImageBytes"/>.</summary>
    public async Task<byte[]> ArtImageAsync(LauncherArt art)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ContentAddress.Resolve(Origin, art.Image));
        using var response = await Send(request, default).ConfigureAwait(false);
        await Check(response).ConfigureAwait(false);
        if (response.Content.Headers.ContentLength > ArtCache.MaxImageBytes)
            throw new ApiException("The picture is too large.");
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return bytes.Length <= ArtCache.MaxImageBytes ? bytes : throw new ApiException("The picture is too large.");
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string? token, string? json)
    {
        var request = new HttpRequestMessage(method, new Uri(Origin, path));
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        return request;
    }

    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            return await Http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
            || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new ApiException("The site could not be reached.");
        }
    }

    private async Task<string> TextAsync(HttpMethod method, string path, string? token = null, string? json = null,
        CancellationToken ct = default)
    {
        using var request = Request(method, path, token, json);
        using var response = await Send(request, ct).ConfigureAwait(false);
        await Check(response).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    private static async Task Check(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        string? code = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("error", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
            }
        }
        catch (JsonException) { }
        throw new ApiException(message ?? $"The site answered {(int)response.StatusCode}.", response.StatusCode, code);
    }

    private static T Json<T>(string json)
    {
        try { return JsonSerializer.Deserialize<T>(json) ?? throw new ApiException("The site's answer was empty."); }
        catch (JsonException) { throw new ApiException("The site's answer could not be read."); }
    }

    private sealed record Ticket([property: JsonPropertyName("ticket")] string Value);

    private sealed record Created([property: JsonPropertyName("id")] long Id);
}
