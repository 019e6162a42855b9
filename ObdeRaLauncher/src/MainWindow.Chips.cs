/*
 * Builds the window's chip buttons and panels in code, for use as item templates. Each chip shows
 * an item's Label, gets the "on" class while its IsSelected is true, and runs a command on the
 * window's DataContext with the item as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ObdeRa.Launcher;

public partial class MainWindow : Window
{
    private static Binding WindowCommand(string commandPath)
    {
        // Inside an item template the chip's DataContext is the item, so the command path is
        // resolved from the enclosing Window's DataContext instead.
        return new Binding("DataContext." + commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
    }

    private static Button CreateChip(string isOnPath, string labelPath, string commandPath)
    {
        var button = new Button();
        button.Classes.Add("chip");
        button.BindClass("on", new Binding(isOnPath), null);
        button.Margin = new Thickness(0, 0, 8, 8);
        button.Bind(ContentControl.ContentProperty, new Binding(labelPath));
        button.Bind(Button.CommandProperty, WindowCommand(commandPath));
        // An empty Binding takes the current DataContext, so the command receives the item this
        // chip was built for.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Control CreateFilterChip()
    {
        return CreateChip("IsSelected", "Label", "SelectFilter");
    }

    private static Control CreateModChip()
    {
        return CreateChip("IsSelected", "Label", "RestoreMods");
    }

    private static Control CreateVersionChip()
    {
        return CreateChip("IsSelected", "Label", "RestoreVersions");
    }

    private static Control CreateUninstallChip()
    {
        return CreateChip("IsSelected", "Label", "UninstallMods");
    }

    private static Panel CreateChipPanel()
    {
        return new WrapPanel();
    }

    private static Panel CreateHorizontalPanel()
    {
        var panel = new StackPanel();
        // Set below local-value priority, so a locally set orientation or spacing replaces these
        // defaults.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        return panel;
    }
}
