/*
 * Shared view-model plumbing: a base class that raises property change notifications, a command
 * backed by delegates, a selectable speed option, and enums for the launcher phase, the current
 * page and the report overlay stage.
 */
namespace ObdeRa.Launcher.ViewModels;

/// <summary>
/// Base for bindable view models that raise property change notifications.
/// </summary>
public abstract class Observable : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Set compares with default equality. An equal value returns false and raises nothing, so
    /// setting IsOn from false to false notifies no one. Otherwise Set stores the value and raises
    /// the event under the calling property's name.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

public sealed class Command : System.Windows.Input.ICommand
{
    private readonly System.Action<object?> run;
    private readonly System.Func<bool>? can;
    public Command(System.Action<object?> run, System.Func<bool>? can = null) { this.run = run; this.can = can; }
    /// <summary>
    /// This overload wraps a parameterless action and ignores the command parameter.
    /// </summary>
    public Command(System.Action run, System.Func<bool>? can = null) : this(_ => run(), can) { }
    public event System.EventHandler? CanExecuteChanged;
    /// <summary>
    /// Without a predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => can?.Invoke() ?? true;
    /// <summary>
    /// Execute checks again, so a direct call while the command is disabled does nothing.
    /// </summary>
    public void Execute(object? parameter) { if (CanExecute(parameter)) run(parameter); }
    /// <summary>
    /// CanExecuteChanged is raised only here, so callers must call Refresh when the predicate's
    /// inputs change.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}

/// <summary>One selectable download speed limit.</summary>
public sealed class SpeedChoice : Observable
{
    public SpeedChoice(string label, long bytesPerSecond) { Label = label; BytesPerSecond = bytesPerSecond; }
    public string Label { get; }
    public long BytesPerSecond { get; }

    private bool _isOn;
    /// <summary>
    /// IsOn notifies only on a real change, so bound toggles update without redundant events.
    /// </summary>
    public bool IsOn { get => _isOn; set => Set(ref _isOn, value); }
}

/// <summary>Where the launcher stands; the main button, the label and the texts follow it.</summary>
public enum Phase
{
    Loading, ComingSoon, NotOnPlatform, SignedOut, SigningIn, Install, Downloading, Paused,
    UpdateAvailable, Play, Playing, LauncherUpdate, Error,
}

/// <summary>The page under the overlays.</summary>
public enum View { Home, List, Reader }

/// <summary>Where the report overlay stands.</summary>
public enum ReportStage { Form, NeedSignIn, Sending, Sent, Failed }
