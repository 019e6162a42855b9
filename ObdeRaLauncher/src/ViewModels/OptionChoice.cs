/*
 * Pairs a display label and value with a toggleable IsOn flag stored through Set.
 */
namespace ObdeRa.Launcher.ViewModels;

public sealed class OptionChoice(string label, string value) : Observable
{
    private bool _isOn;
    public string Label { get; } = label;
    public string Value { get; } = value;
    public bool IsOn { get => _isOn; set => Set(ref _isOn, value); }
}
