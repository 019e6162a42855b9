namespace ObdeRa.Launcher.Core;

/// <summary>
/// A bug-report picture.
/// 一张问题报告图片。
/// </summary>
public sealed record ReportPicture(
    string Name, byte[] Data, string Type, int Width, int Height);
