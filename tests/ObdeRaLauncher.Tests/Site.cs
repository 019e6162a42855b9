/*
 * Runs stubs/site/site.py under python3 for a test, over a fresh copy of the sample data, and
 * reads its origin and public key from the first line it prints. The script's error output is
 * drained into site.log in that data folder. Tests change the data through Write, read what the
 * site stored through Received, and stop the process with Dispose.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ObdeRa.Launcher.Tests;

/// <summary>The stand-in site (stubs/site/site.py) on 127.0.0.1, over its own copy of the sample data.</summary>
internal sealed class Site : IDisposable
{
    private readonly Process _process;

    public Uri Origin { get; }
    public byte[] PublicKey { get; }
    public string Data { get; }

    private Site(Process process, Uri origin, byte[] publicKey, string data)
    {
        _process = process;
        Origin = origin;
        PublicKey = publicKey;
        Data = data;
    }

    public static string Repo { get; } = FindRepo();

    /// <summary>
    /// Walks up from the test binaries' folder until one holds stubs/site/site.py, and throws once
    /// the root is passed without a match.
    /// </summary>
    private static string FindRepo()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "site", "site.py"))) return dir.FullName;
        }
        throw new InvalidOperationException("stubs/site/site.py not found above " + AppContext.BaseDirectory);
    }

    public static Site Start()
    {
        // Each site gets its own data folder, so Write never touches the repository's sample
        // files.
        var data = TestEnvironment.NewFolder();
        Copy(Path.Combine(Repo, "stubs", "site", "sample"), data);
        var psi = new ProcessStartInfo("python3")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as is, with no quoting. Port 0 lets the site take a
        // free port, which then shows in the reported origin.
        foreach (var a in new[] { Path.Combine(Repo, "stubs", "site", "site.py"), data, "--port", "0" }) psi.ArgumentList.Add(a);
        var process = Process.Start(psi)!;
        var log = new StreamWriter(Path.Combine(data, "site.log")) { AutoFlush = true };
        // Error output is read asynchronously so a full pipe cannot stall the site. The lock
        // orders writes from the event threads.
        process.ErrorDataReceived += (_, e) => { lock (log) log.WriteLine(e.Data); };
        process.BeginErrorReadLine();
        // A null first line means the site exited before reporting its origin.
        var first = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the site did not start");
        using var doc = JsonDocument.Parse(first);
        return new Site(process, new Uri(doc.RootElement.GetProperty("origin").GetString()!),
            Convert.FromBase64String(doc.RootElement.GetProperty("pubkey").GetString()!), data);
    }

    /// <summary>
    /// Creates every directory first, so each file's parent exists. It then copies the Unix mode so
    /// the files keep their permission bits.
    /// </summary>
    private static void Copy(string from, string to)
    {
        foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dest = Path.Combine(to, Path.GetRelativePath(from, file));
            File.Copy(file, dest);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dest, File.GetUnixFileMode(file));
        }
    }

    /// <summary>Rewrites one of the site's data files; the site reads it again at the next request.</summary>
    public void Write(string relative, string text) => File.WriteAllText(Path.Combine(Data, relative), text);

    /// <summary>What the site kept of one kind ("reports", "play-stats"), oldest first.</summary>
    public List<JsonElement> Received(string kind)
    {
        var dir = Path.Combine(Data, "received", kind);
        // Ordered by path length, then by path, so "9.json" comes before "10.json". Each element
        // is cloned so it no longer depends on its document. A kind with no folder gives an empty
        // list.
        return Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir, "*.json").OrderBy(f => f.Length).ThenBy(f => f)
                .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.Clone()).ToList()
            : [];
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException for a process that has already exited; that case
        // is ignored.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
