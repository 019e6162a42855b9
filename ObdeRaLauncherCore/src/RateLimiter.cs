/*
 * Paces downloads with a token bucket refilled at BytesPerSecond, holding at most one second's
 * worth of tokens.
 */
namespace ObdeRa.Launcher.Core;

/// A token bucket shared by all downloads; a rate of zero means unlimited.
public sealed class RateLimiter
{
    readonly object _gate = new();
    double _tokens;
    long _rate;
    long _last = Environment.TickCount64;

    public long BytesPerSecond
    {
        get => Interlocked.Read(ref _rate);
        set
        {
            lock (_gate)
            {
                _rate = Math.Max(0, value);
                _tokens = Math.Min(_tokens, _rate);
            }
        }
    }

    public async Task TakeAsync(int bytes, CancellationToken ct)
    {
        TimeSpan wait;
        lock (_gate)
        {
            if (_rate <= 0) return;
            long now = Environment.TickCount64;
            _tokens = Math.Min(_rate, _tokens + (now - _last) / 1000d * _rate);
            _last = now;
            _tokens -= bytes;
            if (_tokens >= 0) return;
            // A caller may overdraw the bucket and then sleeps off the deficit outside the lock:
            // at 1000 B/s, tokens of -500 mean a 0.5 s wait.
            wait = TimeSpan.FromSeconds(-_tokens / _rate);
        }
        await Task.Delay(wait, ct).ConfigureAwait(false);
    }
}
