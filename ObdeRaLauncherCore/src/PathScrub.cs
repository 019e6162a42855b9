using System.Text;
using System.Text.RegularExpressions;

namespace ObdeRa.Launcher.Core;

/// Removes the user's home directory from text and binary data before it leaves the machine.
public static class PathScrub
{
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// Replaces every spelling of the home path (either slash, JSON-escaped) with "~".
    public static string Scrub(string text, string? home = null)
    {
        home = (home ?? Home).TrimEnd('/', '\\');
        // A home path under 3 characters would match too widely, so the text is returned
        // unchanged.
        if (home.Length < 3 || text.Length == 0) return text;
        // The case-insensitive set drops forms that are identical, such as when the path has no
        // separators to swap.
        var forms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            home,
            home.Replace('\\', '/'),
            home.Replace('/', '\\'),
            home.Replace('/', '\\').Replace("\\", "\\\\"),
            home.Replace('\\', '/').Replace("/", "\\/"),
        };
        // The lookahead stops "C:\Users\bob" matching inside "bobby" or "bob.old"; "bob\x" still
        // becomes "~\x".
        foreach (var form in forms.OrderByDescending(s => s.Length))
            text = Regex.Replace(text, Regex.Escape(form) + @"(?![\p{L}\p{N}_\-]|\.[\p{L}\p{N}])", "~",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }

    /// Overwrites the user name inside the home path with underscores of the same byte length,
    /// in UTF-8 and UTF-16, so offsets in the data stay valid.
    public static byte[] MaskBinary(byte[] data, string? home = null)
    {
        home = (home ?? Home).TrimEnd('/', '\\');
        var user = Path.GetFileName(home.Replace('\\', '/'));
        // A user name under 2 characters is not masked.
        if (home.Length < 3 || user.Length < 2) return data;
        // Works on a copy; the input array is left unchanged.
        var masked = (byte[])data.Clone();
        foreach (var enc in new Encoding[] { new UTF8Encoding(false), new UnicodeEncoding(false, false) })
        {
            foreach (var form in new[] { home, home.Replace('\\', '/'), home.Replace('/', '\\') }.Distinct())
            {
                var find = enc.GetBytes(form);
                // Example: "bob" is 3 bytes in UTF-8 and 6 in UTF-16, giving "___" in both. "José"
                // is 5 UTF-8 bytes, giving 5 underscores.
                var replace = enc.GetBytes(form[..^user.Length] + new string('_', enc.GetByteCount(user) / enc.GetByteCount("_")));
                // A form whose masked bytes would differ in length is skipped, since offsets must
                // stay valid.
                if (replace.Length != find.Length) continue;
                var span = masked.AsSpan();
                int at = 0;
                while (true)
                {
                    int hit = span[at..].IndexOf(find);
                    if (hit < 0) break;
                    replace.CopyTo(span[(at + hit)..]);
                    // Searching resumes after each hit, so matches never overlap.
                    at += hit + find.Length;
                }
            }
        }
        return masked;
    }
}
