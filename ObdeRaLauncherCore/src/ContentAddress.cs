using System.Text.RegularExpressions;

namespace ObdeRa.Launcher.Core;

/// <summary>Where a file lives on the channel and what may be done with the link.</summary>
public static partial class ContentAddress
{
    /// <summary>
    /// Only lowercase hex matches; an uppercase sha is rejected.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha();

    /// <summary>Throws FormatException for anything that is not lowercase sha256.</summary>
    public static string RelativePath(string sha256)
        => Sha().IsMatch(sha256) ? sha256[..2] + "/" + sha256
           : throw new FormatException("not a sha256");

    /// <summary>The path is keyed off the sha under the release's base URL.</summary>
    public static Uri For(Uri origin, string baseUrl, string sha256)
        => new(Resolve(origin, baseUrl.TrimEnd('/') + "/").ToString() + RelativePath(sha256));

    /// <summary>A URL starting with a slash resolves against the origin, anything else must be
    /// absolute; only https, or http to loopback, is accepted.</summary>
    public static Uri Resolve(Uri origin, string url)
    {
        var abs = url.StartsWith('/') ? new Uri(origin, url) : new Uri(url, UriKind.Absolute);
        if (abs.Scheme == Uri.UriSchemeHttps) return abs;
        // Plain http is accepted only when the host is loopback.
        if (abs.Scheme == Uri.UriSchemeHttp && abs.IsLoopback) return abs;
        throw new FormatException("download addresses must be https");
    }
}
