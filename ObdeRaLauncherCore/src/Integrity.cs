namespace ObdeRa.Launcher.Core;

/// <summary>What a download that did not match its manifest throws.</summary>
public sealed class IntegrityException(string message) : Exception(message);

/// <summary>Moves the bytes and knows whether they are the right ones.</summary>
public sealed class Downloader(HttpClient http, RateLimiter? limiter = null)
{
    private readonly HttpClient _http = http;
    private readonly RateLimiter _limiter = limiter ?? new RateLimiter();
    private const int Buffer = 64 * 1024;

    /// <summary>How many times one file is tried before its download fails.</summary>
    public const int MaxAttempts = 4;

    /// <summary>
    /// Downloads into <paramref name="partPath"/>, resuming after a restart. When the file is already
    /// <paramref name="size"/>, nothing is transferred — the hash is checked. When a <paramref name="partPath"/> larger
    /// than <paramref name="size"/> is already there it is removed and the file starts again.
    /// If the finished file does not hash to <paramref name="sha256"/> it is deleted.
    /// </summary>
    /// <param name="onBytes">Called with each chunk written. A negative number takes bytes back (a resume being refused means starting again).</param>
    public async Task DownloadAsync(Uri url, string partPath, long size, string sha256, Action<long>? onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(partPath))!);

        var have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // A .part file longer than the file cannot be a prefix of it, so it is discarded.
        if (have > size)
        {
            File.Delete(partPath);
            have = 0L;
        }

        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        if (have > 0)
        {
            // Bytes already on disk are hashed again so the final hash covers the whole file. They
            // are reported as progress so the running total matches what is on disk.
            await HashExisting(partPath, hash, ct).ConfigureAwait(false);
            onBytes?.Invoke(have);
        }

        // When the .part file is already full size, no request is made and only the checksum is
        // checked.
        if (have < size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0)
            {
                // Asks for bytes from offset have to the end of the file.
                request.Headers.Range = new(have, null);
            }
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // A partial file it cannot continue from. Start again; the caller counts the bytes back out.
                File.Delete(partPath);
                onBytes?.Invoke(-have);
                throw new IOException("the server could not resume this file; it will start again");
            }
            response.EnsureSuccessStatusCode();

            // Only a 206 reply to a range request is appended. A 200 reply carries the whole file
            // from byte zero.
            var append = have > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // A 206 reply that starts anywhere but have would put bytes at the wrong offsets.
            if (append && response.Content.Headers.ContentRange?.From != have)
            {
                throw new IOException("the server resumed from the wrong place");
            }

            if (!append && have > 0)
            {
                // It answered the whole file. Take the bytes back and write it again.
                onBytes?.Invoke(-have);
                have = 0;
                // The hash already holds the old prefix, so DownloadFresh starts a new one.
                hash.Dispose();
                await DownloadFresh(response, partPath, size, sha256, onBytes, ct).ConfigureAwait(false);
                return;
            }

            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Create truncates any stale file when this is not a resume.
            await using var file = new FileStream(partPath, append ? FileMode.Append : FileMode.Create,
                                                  FileAccess.Write, FileShare.None, Buffer, useAsync: true);
            have = await Copy(body, file, hash, have, size, onBytes, ct).ConfigureAwait(false);
        }

        Finish(partPath, hash, have, size, sha256);
    }

    private async Task DownloadFresh(HttpResponseMessage response, string partPath, long size, string sha256, Action<long>? onBytes, CancellationToken ct)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        long have;
        // Closed before Finish, which deletes the file when its checksum does not match.
        await using (var file = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, Buffer, useAsync: true))
            have = await Copy(body, file, hash, 0, size, onBytes, ct).ConfigureAwait(false);
        Finish(partPath, hash, have, size, sha256);
    }

    private async Task<long> Copy(Stream body, FileStream file, System.Security.Cryptography.IncrementalHash hash, long have, long size, Action<long>? onBytes, CancellationToken ct)
    {
        var buf = new byte[Buffer];
        while (true)
        {
            var n = await body.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n == 0)
            {
                break;
            }
            // Checked before writing, so the .part file never grows past size and the next attempt
            // can still resume from it.
            if (have + n > size)
            {
                throw new IntegrityException("the server sent more than the manifest says");
            }
            // Throttling comes before the write, so disk writes and reads from the body are paced
            // at the limit.
            await _limiter.TakeAsync(n, ct).ConfigureAwait(false);
            await file.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            hash.AppendData(buf, 0, n);
            have += n;
            onBytes?.Invoke(n);
        }
        // Flushed so the file's length on disk matches have when the next attempt measures it.
        await file.FlushAsync(ct).ConfigureAwait(false);
        return have;
    }

    private static void Finish(string partPath, System.Security.Cryptography.IncrementalHash hash, long have, long size, string sha256)
    {
        if (have < size)
        {
            // The connection ended before the file did. Keep what is there; the next attempt resumes.
            throw new IOException("the download ended early; it will resume");
        }
        // Lower-case hex compared exactly, so the manifest's sha256 must be lower-case as well.
        var got = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        if (got != sha256)
        {
            // Wrong bytes will not become right by having more of them. Start again.
            File.Delete(partPath);
            throw new IntegrityException($"a downloaded file did not match its checksum ({got[..12]}… against {sha256[..12]}…)");
        }
    }

    private static async Task HashExisting(string path, System.Security.Cryptography.IncrementalHash hash, CancellationToken ct)
    {
        // Existing bytes are read in 1 MiB chunks.
        var buf = new byte[1024 * 1024];
        await using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buf.Length, useAsync: true);
        int n;
        while ((n = await f.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buf, 0, n);
        }
    }

    /// <summary>
    /// Lower-case hex, the same form as FileRecord.Sha256, so the two compare directly.
    /// </summary>
    public static async Task<string> Sha256OfFile(string path, CancellationToken ct = default)
    {
        await using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(f, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
