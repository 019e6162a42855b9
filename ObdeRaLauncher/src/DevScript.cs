// Unattended smoke-testing harness. Reads ';'-separated actions and drives the
// same view-model and UI code paths a human user does.
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;

namespace ObdeRa.Launcher;

/// <summary>
/// Script-driven actions run in order, and only the awaited ones (wait, open, capture, tree) finish
/// before the next step starts. Commands such as settings or signout are only triggered, so the
/// next step can run while their effects are still pending.
/// </summary>
internal static class DevScript
{
    /// <summary>
    /// Saves a session with a known token through a SessionStore rooted in a fresh temp directory,
    /// loads it back, clears it, and reports the checks as one line of space-separated key=value
    /// pairs ending in a newline.
    /// </summary>
    private static string SelfTest()
    {
        // Every file is touched under a throwaway directory in the temp path,
        // never the real launcher session or the install folder.
        string dir = Path.Combine(
            Path.GetTempPath(),
            "obdera-selftest-" + Guid.NewGuid().ToString("N"));
        var store = new SessionStore(dir);

        var account = System.Text.Json.JsonSerializer.Deserialize<Account>(
            "{\"id\":\"t1\",\"name\":\"Selftest\",\"discord\":false,\"tester\":false}")!;
        store.Save(new Session("hsl_selftest_secret", "2030-01-01T00:00:00Z", account));

        byte[] raw = File.ReadAllBytes(store.PathForTests);
        // The file bytes are decoded as UTF-8 and searched for the token text, so true means the
        // token sits in the file as readable characters.
        bool plaintextOnDisk = System.Text.Encoding.UTF8.GetString(raw).Contains("hsl_selftest_secret");

        Session? roundTrip = store.Load();
        store.Clear();
        // A Load after Clear must give null for this to report true.
        bool cleared = store.Load() == null;

        // Only an IOException from the cleanup is swallowed, so the report is still returned;
        // other exception types escape.
        try { Directory.Delete(dir, recursive: true); } catch (IOException) { }

        // If Load returned null, roundTrip?.Token is null, which is unequal to the token, so
        // roundtrip prints False.
        return $"platform={Platforms.Current} version={SelfUpdate.CurrentVersion} " +
               $"file={Path.GetFileName(store.PathForTests)} " +
               $"roundtrip={roundTrip?.Token == "hsl_selftest_secret"} plaintext_on_disk={plaintextOnDisk} " +
               $"cleared={cleared} selfupdate={SelfUpdate.CanSelfUpdate}\n";
    }

    // abs is the bounds origin mapped into window space.
    private static void Dump(Visual v, int depth, int max)
    {
        // Depth 0 is the window itself, so an argument of 0 prints just one line.
        if (depth > max) return;
        var b = v.Bounds;
        // The offset is the top-left corner after the transform minus the corner before it, and
        // zero when no transform to the root is found. Bounds at (10,20) that land at (110,220)
        // give o=(100,200), so abs prints (110,220).
        var o = v.TransformToVisual((Visual)v.GetVisualRoot()!)
            is { } m ? b.TopLeft.Transform(m) - b.TopLeft : default;
        // Each level is indented two spaces; rt is empty when the visual has no render transform.
        Console.WriteLine($"{new string(' ', depth * 2)}{v.GetType().Name} {v.Name} b={b} abs={new Point(o.X + b.X, o.Y + b.Y)} rt={v.RenderTransform?.Value}");
        foreach (var c in v.GetVisualChildren()) Dump(c, depth + 1, max);
    }

    public static async Task Run(MainWindow window, MainViewModel vm, string script)
    {
        // Splitting drops empty entries and trims each step, so "wait:1 ;; exit" yields exactly
        // two steps.
        foreach (var step in script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Only the first colon splits action from argument, so "capture:C:/out.png" gives
            // action capture and arg C:/out.png. A step with no colon, or one starting with a
            // colon, is taken whole as the action with an empty arg.
            int colon = step.IndexOf(':');
            string action = colon <= 0 ? step : step[..colon];
            string arg = colon <= 0 ? "" : step[(colon + 1)..];

            // A step matching no case is skipped without any message.
            switch (action)
            {
                case "wait":
                    // The argument is in seconds and parsed with the invariant culture, so "1.5"
                    // waits 1500 ms whatever the system locale. A non-numeric argument throws and
                    // ends the script.
                    await Task.Delay(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                    break;

                case "primary":
                    // The returned task is discarded, so the script continues without waiting for
                    // it.
                    _ = vm.DevPrimary();
                    break;

                case "settings":
                    vm.ToggleSettingsCommand.Execute(null);
                    break;

                case "bug":
                    vm.OpenBugCommand.Execute(null);
                    break;

                case "account":
                    vm.ToggleAccountCommand.Execute(null);
                    break;

                case "close":
                    vm.CloseOverlaysCommand.Execute(null);
                    break;

                case "signout":
                    vm.SignOutCommand.Execute(null);
                    break;

                case "news":
                    vm.OpenListCommand.Execute("all");
                    break;

                case "patch":
                    vm.OpenPatchNotesCommand.Execute(null);
                    break;

                case "open":
                    await vm.DevOpen(arg);
                    break;

                case "back":
                    vm.BackCommand.Execute(null);
                    break;

                case "scroll":
                    // Only the vertical offset is taken from the argument; the horizontal offset
                    // is always set to 0.
                    window.FindControl<ScrollViewer>("ReaderScroll")!.Offset = new Avalonia.Vector(0, double.Parse(arg, CultureInfo.InvariantCulture));
                    break;

                case "restart":
                    vm.RestartCommand.Execute(null);
                    break;

                case "capture":
                    // Both capture and tree touch live visuals, so they run on the UI thread and
                    // the script waits for them.
                    await Dispatcher.UIThread.InvokeAsync(() => window.Capture(arg));
                    break;

                // Dumps the live visual tree with absolute bounds.
                case "tree":
                    // The argument is the maximum depth, parsed with int.Parse and the current
                    // culture.
                    await Dispatcher.UIThread.InvokeAsync(() => Dump(window, 0, int.Parse(arg)));
                    break;

                // Runs the SessionStore against a throwaway dir under the temp
                // directory and writes the results to the given file.
                case "selftest":
                    // The report overwrites the file named by the argument.
                    File.WriteAllText(arg, SelfTest());
                    break;

                case "exit":
                    // Returning here ignores every step after exit.
                    window.Close();
                    return;
            }
        }
    }

}
