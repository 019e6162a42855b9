/*
 * Builds the launcher's server settings once, from command-line arguments and environment
 * variables. From picks the origin and forces it to be HTTPS or loopback. It then picks the
 * signing key, and a dev key can replace the release key only when that final origin is loopback.
 */
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher;

/// <summary>
/// How the launcher is pointed at a server — a build-time contract,
/// not something a player edits. Only a loopback origin may carry the dev key,
/// so a stray variable cannot downgrade a shipped build's trust.
/// </summary>
public sealed class LauncherConfig
{
    public required Uri Origin { get; init; }

    /// <summary>
    /// The manifest signing key, pinned in the binary — release builds ship
    /// this fixed and verify against it from then on.
    /// </summary>
    public required byte[] PublicKey { get; init; }

    public string? DevScript { get; init; }

    public required string DataDir { get; init; }

    /// <summary>
    /// Reads the server address from <c>--api</c> or the environment; an
    /// unencrypted remote address falls back to the shipped server.
    /// </summary>
    public static LauncherConfig From(string[] args)
    {
        var origin = Environment.GetEnvironmentVariable("OBDERA_API");
        // The loop stops one short of the end so args[i + 1] always exists. A trailing --api with
        // no value is ignored, and a repeated --api lets the last value win over the environment
        // variable.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--api") origin = args[i + 1];
        }

        var uri = new Uri(string.IsNullOrWhiteSpace(origin) ? "https://launcher-api.example/" : origin.TrimEnd('/') + "/");
        // Plain HTTP survives only for loopback hosts. Any other non-HTTPS origin is silently
        // swapped for the default instead of being rejected.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            uri = new Uri("https://launcher-api.example/");
        }

        var key = ManifestSignature.ReadKey(ManifestSignature.ReleasePublicKey);
        // This check runs after the origin check, so the dev key can only ever pair with a
        // loopback origin.
        if (Environment.GetEnvironmentVariable("OBDERA_DEV_PUBKEY") is { } dev
            && !string.IsNullOrWhiteSpace(dev)
            && uri.IsLoopback)
        {
            key = ManifestSignature.ReadKey(dev);
        }

        return new LauncherConfig
        {
            Origin = uri,
            PublicKey = key,
            DataDir = AppPaths.DataDir,
            DevScript = Environment.GetEnvironmentVariable("OBDERA_DEV_SCRIPT"),
        };
    }
}
