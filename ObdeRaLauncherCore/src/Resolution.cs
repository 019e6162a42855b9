using System.Globalization;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// How the game's window is drawn. Saved as one of these words; <see cref="Clean"/> is what reads them back, and falls
/// back to borderless for anything it does not recognise.
/// </summary>
public static class DisplayModes
{
    public const string Fullscreen = "fullscreen";
    public const string Borderless = "borderless";
    public const string Windowed = "windowed";

    public static readonly string[] All = [Fullscreen, Borderless, Windowed];

    /// <summary>
    /// The match is exact and case-sensitive: "Windowed" becomes borderless.
    /// </summary>
    public static string Clean(string mode) => All.Contains(mode) ? mode : Borderless;
}

/// <summary>What the launcher does when the game starts. Saved as a word like <see cref="DisplayModes"/>.</summary>
public static class GameStartActions
{
    public const string Keep = "keep";
    public const string Minimise = "minimise";
    public const string Tray = "tray";

    public static readonly string[] All = [Keep, Minimise, Tray];

    public static string Clean(string action) => All.Contains(action) ? action : Minimise;
}

/// <summary>A screen size.</summary>
public readonly record struct Resolution(int Width, int Height)
{
    /// <summary>Use the desktop's own size.</summary>
    public const string Desktop = "desktop";

    /// <summary>"1280x720", and null for <see cref="Desktop"/> and anything unreadable.</summary>
    public static Resolution? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // Accepts "1280x720", "1280X720" and the Label form "1280 × 720". "desktop" does not split
        // into two parts, so it gives null.
        var parts = text.Trim().ToLowerInvariant().Replace('×', 'x').Split('x');
        // NumberStyles.None allows no sign, spaces or separators, which is why each part is
        // trimmed first. Sizes below 640×360 or above 16384 on either side are refused.
        if (parts.Length != 2
            || !int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var w)
            || !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var h)
            || w < 640 || h < 360 || w > 16384 || h > 16384)
        {
            return null;
        }

        return new(w, h);
    }

    public override string ToString() => $"{Width}x{Height}";

    /// <summary>"1280 × 720", for showing to the person choosing one.</summary>
    public string Label => $"{Width} × {Height}";

    /// <summary>The sizes to offer: the screens found, then common sizes no larger than the largest of them, biggest
    /// first.</summary>
    public static IReadOnlyList<Resolution> Choices(IEnumerable<Resolution> screens)
    {
        var found = screens.Where(s => s.Width > 0 && s.Height > 0).Distinct().ToList();
        // With no screens found, common sizes are capped at 1920×1080.
        var maxW = found.Count == 0 ? 1920 : found.Max(s => s.Width);
        var maxH = found.Count == 0 ? 1080 : found.Max(s => s.Height);
        // Distinct after the concat lists a screen that matches a common size only once. Sorted by
        // area, so 2560×1080 (2,764,800) comes before 1920×1200 (2,304,000). Width breaks ties in
        // area.
        return found.Concat(Common.Where(c => c.Width <= maxW && c.Height <= maxH))
                    .Distinct()
                    .OrderByDescending(r => (long)r.Width * r.Height)
                    .ThenByDescending(r => r.Width)
                    .ToList();
    }

    private static readonly Resolution[] Common =
    [
        new(1280, 720),  new(1280, 800),  new(1366, 768),  new(1440, 900),  new(1600, 900),
        new(1680, 1050), new(1920, 1080), new(1920, 1200), new(2560, 1080), new(2560, 1440),
        new(2560, 1600), new(3440, 1440), new(3840, 2160),
    ];
}

/// <summary>The launcher's own command-line arguments for the game: display mode, screen size and low-spec mode.</summary>
public static class GameArgs
{
    public static IReadOnlyList<string> Build(string mode, string resolution, bool lowSpec, Resolution? desktop)
    {
        var args = new List<string>();

        // After Clean, the default case is reached only by windowed.
        switch (DisplayModes.Clean(mode))
        {
            case DisplayModes.Fullscreen:
                args.AddRange(["-screen-fullscreen", "1", "-window-mode", "exclusive"]);
                break;
            case DisplayModes.Borderless:
                args.AddRange(["-screen-fullscreen", "1", "-window-mode", "borderless"]);
                break;
            default:
                args.AddRange(["-screen-fullscreen", "0", "-window-mode", "windowed"]);
                break;
        }

        // A chosen size wins; otherwise the desktop's size, except in a window, where the game picks its own.
        var size = Resolution.Parse(resolution)
                   ?? (mode == DisplayModes.Windowed ? null : desktop);
        if (size is { } s)
        {
            args.AddRange(["-screen-width", s.Width.ToString(CultureInfo.InvariantCulture),
                           "-screen-height", s.Height.ToString(CultureInfo.InvariantCulture)]);
        }

        // Always passed, as 0 or 1, so the game never has to assume a default.
        args.AddRange(["-hb-lowspec", lowSpec ? "1" : "0"]);
        return args;
    }

    public static IReadOnlyList<string> Build(LauncherSettings settings, Resolution? desktop) =>
        Build(settings.DisplayMode, settings.Resolution, settings.LowSpec, desktop);
}
