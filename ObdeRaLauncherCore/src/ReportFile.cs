/*
 * Holds a named file's bytes for a report, flagged as text or not.
 */
namespace ObdeRa.Launcher.Core;

public sealed record ReportFile(string Name, byte[] Data, bool Text);
