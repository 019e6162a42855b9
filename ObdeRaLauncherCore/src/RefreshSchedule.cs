namespace ObdeRa.Launcher.Core;

/// When to re-check for updates: on a fixed interval, and on focus unless a check ran recently.
public sealed class RefreshSchedule
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(20);

    readonly Func<long> _clockMs;
    long? _last;

    public RefreshSchedule(Func<long>? clockMs = null)
    {
        _clockMs = clockMs ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Records a check made another way, so focus shortly after it is skipped.
    /// </summary>
    public void Mark() => _last = _clockMs();

    public bool OnFocus()
    {
        long now = _clockMs();
        // Focus within 20 s of the last check is ignored; the first focus always checks.
        if (_last is long last && now - last < (long)MinGap.TotalMilliseconds) return false;
        _last = now;
        return true;
    }
}
