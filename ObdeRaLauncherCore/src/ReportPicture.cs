namespace ObdeRa.Launcher.Core;

/// <summary>
/// A bug-report picture.
/// </summary>
public sealed record ReportPicture(
    string Name, byte[] Data, string Type, int Width, int Height);
