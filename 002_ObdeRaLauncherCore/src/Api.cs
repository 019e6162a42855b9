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
