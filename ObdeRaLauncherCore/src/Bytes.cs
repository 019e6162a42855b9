using System.Security.Cryptography;
using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>A byte count for people: <c>9.2 GB</c>, not <c>9891401738</c>.</summary>
public static class Bytes {
    public static string Text(long n) {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = n;
        int i = 0;
        // 1536 gives "1.5 KB". Anything under 1024 prints exact bytes, and TB is the ceiling.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{n} B" : $"{v:0.0} {units[i]}";
    }
}
