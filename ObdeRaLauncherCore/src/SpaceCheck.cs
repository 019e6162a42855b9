namespace ObdeRa.Launcher.Core;

/// <summary>The space an install needs against the space the drive has free.</summary>
public sealed record SpaceCheck(long Needed, long Free)
{
    /// <summary>True when the free space is unknown.</summary>
    public bool Enough => Free < 0 || Free >= Needed;
    /// <summary>
    /// The text is only meaningful when Free is known, that is, not negative.
    /// </summary>
    public string Shortage => $"Not enough space: needs {DiskSpace.Gb(Needed)}, {DiskSpace.Gb(Free)} free";
    public string Summary => Free >= 0 ? $"Needs {DiskSpace.Gb(Needed)}   ·   {DiskSpace.Gb(Free)} free"
        : "Needs " + DiskSpace.Gb(Needed);
}

/// <summary>No room on the target drive.</summary>
public sealed class NotEnoughSpaceException(SpaceCheck check) : IOException(check.Shortage)
{
    /// <summary>
    /// Kept so callers can show the numbers.
    /// </summary>
    public SpaceCheck Check { get; } = check;
}
