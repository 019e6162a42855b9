/*
 * Launches the installed game executable with its stored arguments followed by any extra ones,
 * handing the ticket and origin over as environment variables.
 */
using System.Diagnostics;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// Starts the installed game. The ticket and the origin go in environment variables, not on the command line.
/// </summary>
public static class GameRunner
{
    public static Process Start(string installDir, InstallState state, string? ticket, Uri origin, IEnumerable<string>? extraArgs = null)
    {
        var exe = Installer.Target(installDir, state.Exe);
        if (!File.Exists(exe))
        {
            throw new FileNotFoundException("The game's files are missing. Use Repair in Settings.");
        }
        // Adds execute bits to the existing mode so the file can be run even if they were missing.
        if (!OperatingSystem.IsWindows())
        {
            var mode = File.GetUnixFileMode(exe);
            File.SetUnixFileMode(exe, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute);
        }

        // Environment and ArgumentList take effect only with UseShellExecute off.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        foreach (var a in state.Args)
        {
            psi.ArgumentList.Add(a);
        }
        foreach (var a in extraArgs ?? [])
        {
            psi.ArgumentList.Add(a);
        }
        // With no ticket the variable is not set here, so the child sees whatever the launcher's
        // own environment holds.
        if (ticket is not null)
        {
            psi.Environment["OBDERA_TICKET"] = ticket;
        }
        // An origin ending in a slash is passed without it.
        psi.Environment["OBDERA_ORIGIN"] = origin.ToString().TrimEnd('/');

        // A null from Process.Start becomes an exception, so callers always get a process.
        return Process.Start(psi) ?? throw new InvalidOperationException("The game did not start.");
    }
}
