using System.Text;

namespace ObdeRa.Launcher.Core;

/// <summary>A small rolling log of the running launcher's own decisions.</summary>
/// <remarks>
/// The launcher records what it decides and what it throws, so that a problem a player meets can be
/// read back afterwards.
/// </remarks>
public static class LauncherLog
{
    /// <summary>The size past which the current log is rolled into the previous one.</summary>
    public const long MaxBytes = 1_048_576;

    /// <summary>
    /// Gate serialises Init, Write and ReadAll, so lines from different threads never interleave
    /// and a roll never lands in the middle of a read.
    /// </summary>
    static readonly object Gate = new object();
    static string _path;

    /// <summary>Where the current log is, or null before the first Init.</summary>
    public static string FilePath => _path;

    /// <summary>The archived one Write rolls into, beside the current one.</summary>
    public static string PreviousPath => _path == null ? null : Path.Combine(Path.GetDirectoryName(_path), "launcher-prev.log");

    /// <summary>Sets where the log lives and makes sure its folder exists.</summary>
    public static void Init(string dataDir)
    {
        lock (Gate)
        {
            _path = Path.Combine(dataDir, "logs", "launcher.log");
            // If the folder cannot be created, the failure is swallowed here; every later Write
            // then fails inside its own catch and its line is dropped.
            try { Directory.CreateDirectory(Path.GetDirectoryName(_path)); } catch (Exception) { }
        }
    }

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message, Exception e = null)
        => Write("ERROR", e == null ? message : message + "\n" + e);

    static void Write(string level, string message)
    {
        lock (Gate)
        {
            // Anything logged before Init is dropped, not held back for later.
            if (_path == null) return;
            try
            {
                File.AppendAllText(_path,
                    $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {level} {message}\n",
                    Encoding.UTF8);
                // The size is checked after appending, so the line that crosses MaxBytes ends up
                // in the archive; overwrite keeps only one archive, which holds disk use near
                // twice MaxBytes.
                if (new FileInfo(_path).Length > MaxBytes) File.Move(_path, PreviousPath, overwrite: true);
            }
            catch (Exception) { }   // a log that throws is not a log, it is another failure to hide
        }
    }

    /// <summary>Everything the log holds, archived half first.</summary>
    public static byte[] ReadAll()
    {
        lock (Gate)
        {
            var all = new List<byte>();
            // Archive first keeps the bytes in time order; a missing file adds nothing, and before
            // Init or with neither file present the result is empty.
            foreach (var path in new[] { PreviousPath, _path })
            {
                try { if (path != null && File.Exists(path)) all.AddRange(File.ReadAllBytes(path)); }
                catch (Exception) { }
            }
            return all.ToArray();
        }
    }
}
