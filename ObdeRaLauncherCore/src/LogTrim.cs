/*
 * Trims a UTF-8 log to its newest bytes so that the result, Marker included, never exceeds
 * maxBytes.
 */
using System.Text;

namespace ObdeRa.Launcher.Core;

/// Keeps the tail of a UTF-8 log within a byte budget, cut at a line start where possible.
public static class LogTrim
{
    public const string Marker = "[earlier lines trimmed to keep this report small]\n";

    public static byte[] KeepEnd(byte[] utf8, int maxBytes)
    {
        if (utf8.Length <= maxBytes) return utf8;
        var marker = Encoding.UTF8.GetBytes(Marker);
        int budget = maxBytes - marker.Length;
        // When the budget cannot even hold the marker, the result is an empty array.
        if (budget <= 0) return [];

        int start = utf8.Length - budget;
        // A cut that lands mid-line skips past the next newline; when no newline comes before the
        // final byte, it only steps over UTF-8 continuation bytes so no character is split.
        if (utf8[start - 1] != (byte)'\n')
        {
            int newline = Array.IndexOf(utf8, (byte)'\n', start);
            if (newline >= 0 && newline + 1 < utf8.Length)
                start = newline + 1;
            else
                while (start < utf8.Length && (utf8[start] & 0xC0) == 0x80) start++;   // not mid-character
        }

        var result = new byte[marker.Length + utf8.Length - start];
        marker.CopyTo(result, 0);
        Array.Copy(utf8, start, result, marker.Length, utf8.Length - start);
        return result;
    }
}
