/*
 * A window that moves and resizes itself from pointer events and passes its lifetime events to the
 * view model. The view-model constructor starts the view model once on first open, and optionally
 * runs a dev script then. It relays activation changes, and closing the window calls RequestClose.
 */
namespace ObdeRa.Launcher;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using ObdeRa.Launcher.ViewModels;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only while a corner drag is active; the start position and size below are set on press
    /// and read on each move.
    /// </summary>
    private bool _resizing = false;
    private Point _resizeStartPos;
    private double _startWidth;
    private double _startHeight;

    /// <summary>
    /// Only the view-model constructor sets this; the parameterless one leaves it null.
    /// </summary>
    private readonly MainViewModel _vm = null!;

    public MainWindow()
    {
        InitializeComponent();
    }

    public MainWindow(MainViewModel vm, LauncherConfig cfg) : this()
    {
        _vm = vm;
        DataContext = vm;
        WireScreens();
        // Opened comes again on each Show after a Hide; the start runs once.
        var started = false;
        Opened += (_, _) =>
        {
            if (started) return;
            started = true;
            _ = vm.StartAsync();
            if (!string.IsNullOrWhiteSpace(cfg.DevScript))
            {
                _ = DevScript.Run(this, vm, cfg.DevScript);
            }
        };
        Activated += (_, _) => vm.WindowActivated();
        Deactivated += (_, _) => vm.WindowDeactivated();
    }

    /// <summary>The window as it looks now, saved as a PNG.</summary>
    public void Capture(string path)
    {
        // Bounds are rounded up and clamped to at least one pixel, so 800.4 wide gives 801 and a
        // zero-sized window still gives a 1x1 bitmap.
        using var bitmap = new RenderTargetBitmap(new PixelSize(
            Math.Max(1, (int)Math.Ceiling(Bounds.Width)), Math.Max(1, (int)Math.Ceiling(Bounds.Height))));
        bitmap.Render(this);
        bitmap.Save(path);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pt = e.GetPosition(this);

        // The bottom-right 15-pixel square starts a resize; capturing the pointer keeps move
        // events coming after it leaves the window.
        if (pt.X > Bounds.Width - 15 && pt.Y > Bounds.Height - 15)
        {
            _resizing = true;
            _resizeStartPos = e.GetPosition(this);
            _startWidth = Width;
            _startHeight = Height;
            e.Pointer.Capture(this);
            return;
        }

        // A band from y 10 to 86, inset 10 pixels from each side, starts a native window drag.
        if (pt.X > 10 && pt.X < Bounds.Width - 10 && pt.Y > 10 && pt.Y < 86)
            BeginMoveDrag(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_resizing)
        {
            var currPos = e.GetPosition(this);
            // Size follows the total offset from the press point, not per-move deltas: start at
            // 800 wide, pointer now 50 right, width becomes 850.
            var newWidth = _startWidth + (currPos.X - _resizeStartPos.X);
            var newHeight = _startHeight + (currPos.Y - _resizeStartPos.Y);
            // Both limits must hold or neither size is applied, so pushing width below 600 also
            // freezes height.
            if (newWidth > 600 && newHeight > 400)
            {
                Width = newWidth;
                Height = newHeight;
            }
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_resizing)
        {
            _resizing = false;
            e.Pointer.Capture(null);
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        (DataContext as MainViewModel)?.RequestClose();
    }
}
