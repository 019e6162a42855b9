/*
 * Builds, in code rather than markup, the template for one attached-picture chip: a fixed-size
 * panel that layers a bordered, clipped thumbnail under a small remove button in its top-right
 * corner. The image source and the button's command come from bindings to Thumb and RemoveCommand,
 * so each item's data context supplies both. The template ignores its data and namescope arguments
 * and builds a new set of controls on every call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ObdeRa.Launcher;

public partial class MainWindow : Window
{
    // Thumbnail of an attached picture with a small button to remove it.
    private static readonly FuncDataTemplate<object> PictureChipTemplate =
        new((_, _) => BuildPictureChip());

    private static Control BuildPictureChip()
    {
        // UniformToFill fills the frame and may overflow it, and the frame's ClipToBounds crops
        // that overflow.
        var image = new Image { Stretch = Stretch.UniformToFill };
        image.Bind(Image.SourceProperty, new Binding("Thumb"));

        var frame = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x80D8B061),
            BorderThickness = new Thickness(1),
            Background = new ImmutableSolidColorBrush(0xCC0B0E17),
            ClipToBounds = true,
            Child = image,
        };

        // Two strokes across a 6×6 box draw an X. No stroke brush is set in code; the glyph class
        // is what styles can select.
        var glyph = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L6,6 M6,0 L0,6"),
            StrokeThickness = 1.2,
        };
        glyph.Classes.Add("glyph");

        // The negative top and right margins shift the button 7 pixels past the panel's top-right
        // corner, so it straddles the frame edge.
        var remove = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -7, -7, 0),
            Content = glyph,
        };
        remove.Classes.Add("icon");
        remove.Classes.Add("close");
        remove.Classes.Add("chip");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(remove, "Remove this picture");

        // Panel stacks its children in the order they are added, so the remove button, added last,
        // draws over the thumbnail.
        var panel = new Panel { Width = 78, Height = 52 };
        panel.Children.Add(frame);
        panel.Children.Add(remove);
        return panel;
    }
}
