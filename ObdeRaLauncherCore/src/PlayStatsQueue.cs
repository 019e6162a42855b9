using System.Linq;
using System.Text.Json.Serialization;

namespace ObdeRa.Launcher.Core;

/// <summary>What became of one play report sent to the site.</summary>
public enum StatsSend { Sent, Rejected, Later }

/// <summary>
/// Offline-tolerant outbox for play reports: each genuine exit is persisted the
/// instant it is taken, then delivered — now, or at the next launch once the
/// network is back. Bounded, pruned, and serialised so concurrent adds and
/// flushes cannot lose or duplicate sends.
/// </summary>
public sealed class PlayStatsQueue
{
    public sealed class Item
    {
        [JsonPropertyName("queued")] public DateTime QueuedUtc { get; set; }
        [JsonPropertyName("session")] public PlaySession Session { get; set; } = new();
    }

    /// <summary>
    /// The gate is static, so every queue in the process shares it, whatever its folder.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    public const int MaxItems = 100;          // a long-offline machine never grows this
    public const int PerFlush = 10;           // one launch must never become a send storm
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private string _folder;
    public PlayStatsQueue(string folder) { _folder = folder; }

    public string FilePath => Path.Combine(_folder, "play-stats.json");

    public List<Item> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return System.Text.Json.JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
        // A missing, unreadable or corrupt file reads as empty, and the next Save overwrites it.
        return new();
    }

    private void Save(List<Item> items)
    {
        // An empty outbox deletes the file instead of writing "[]".
        if (items.Count == 0) { Clear(); return; }
        AppPaths.WriteAtomic(FilePath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(items));
    }

    /// <summary>Delete the outbox file.</summary>
    public void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { /* nothing left to wipe */ }
    }

    /// <summary>Persist one report. Survives the launch that produced it.</summary>
    public void Add(PlaySession session, DateTime nowUtc)
    {
        Gate.Wait();
        try
        {
            // Stale items are pruned before the append, so the cap below counts only live reports.
            var items = Fresh(Load(), nowUtc);
            items.Add(new Item { QueuedUtc = nowUtc, Session = session });
            // Items are appended at the end, so trimming from index 0 drops the oldest.
            if (items.Count > MaxItems) items.RemoveRange(0, items.Count - MaxItems);   // keep the NEWEST
            Save(items);
        }
        finally { Gate.Release(); }
    }

    /// <summary>Deliver the backlog through <paramref name="send"/>, oldest first.</summary>
    /// <returns>How many were accepted this round.</returns>
    public async Task<int> FlushAsync(Func<PlaySession, Task<StatsSend>> send, DateTime nowUtc)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var items = Fresh(Load(), nowUtc);
            var sent = 0;
            // The counter counts attempts, not successes, so rejected reports also use up the
            // per-launch budget.
            for (var tried = 0; items.Count > 0 && tried < PerFlush; tried++)
            {
                StatsSend outcome;
                try { outcome = await send(items[0].Session).ConfigureAwait(false); }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or IOException or TaskCanceledException)
                { outcome = StatsSend.Later; }
                // The item that failed and everything behind it stay queued, in order.
                if (outcome == StatsSend.Later) break;       // offline / busy: stop, try next launch
                if (outcome == StatsSend.Sent) sent++;
                items.RemoveAt(0);                            // accepted or rejected: never sent twice either way
            }
            // Saves even when nothing was sent, so the pruning is persisted.
            Save(items);
            return sent;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// An item is kept only if both its queue time and its session start are within seven days. An
    /// unparseable Started drops the item.
    /// </summary>
    private static List<Item> Fresh(List<Item> items, DateTime nowUtc) => items
        .Where(i => nowUtc - i.QueuedUtc <= MaxAge && StartedWithin(i.Session, nowUtc)).ToList();

    /// <summary>Prune by session age too: a report stamped weeks ago with a fresh timer is stale telemetry.</summary>
    private static bool StartedWithin(PlaySession s, DateTime nowUtc) =>
        DateTime.TryParseExact(s.Started, "yyyy-MM-ddTHH:mm:ssZ",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var started) && nowUtc - started <= MaxAge;

    /// <summary>2xx is accepted; 400/413/422 are the report's own fault; anything else is retried later.</summary>
    public static StatsSend Classify(System.Net.HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => StatsSend.Sent,
        400 or 413 or 422 => StatsSend.Rejected,
        _ => StatsSend.Later,
    };
}
