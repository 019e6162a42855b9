/*
 * Wires the main window's screen lists to their chip templates and panels, keeps the reader in
 * step with the view model, and handles keys, scrim presses and the folder, picture and save
 * pickers. WireScreens runs once: it sets every template and panel, adds a tunnelling key handler,
 * and subscribes to the view model's PropertyChanged. From then on, reader changes are handled on
 * the UI thread. The picker handlers are async void, so each one catches every exception itself
 * and only logs it. A picked local path goes back to the view model.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObdeRa.Launcher.Core;
using ObdeRa.Launcher.ViewModels;

namespace ObdeRa.Launcher;

/// <summary>
/// What the screens need in code: the chip lists and item panels, the reader's
/// text, the keys (Escape goes back, Ctrl+V pastes a picture into a report) and
/// the file, folder and save pickers.
/// </summary>
public partial class MainWindow
{
    private void WireScreens()
    {
        // Each chip binds to "IsOn", "Label" and the named view model command. SpeedChips holds
        // SpeedChoice items and the other three hold OptionChoice.
        DisplayModeChips.ItemTemplate = Chips<OptionChoice>("SetDisplayModeCommand");
        ResolutionChips.ItemTemplate = Chips<OptionChoice>("SetResolutionCommand");
        GameStartChips.ItemTemplate = Chips<OptionChoice>("SetGameStartCommand");
        SpeedChips.ItemTemplate = Chips<SpeedChoice>("SetSpeedCommand");
        foreach (var list in new[] { DisplayModeChips, ResolutionChips, GameStartChips, SpeedChips })
        {
            list.ItemsPanel = new FuncTemplate<Panel?>(CreateChipPanel);
        }
        MoreNewsList.ItemsPanel = SpacedItemsPanel;
        ListCards.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 14 });
        BugPictureList.ItemTemplate = PictureChipTemplate;
        BugPictureList.ItemsPanel = new FuncTemplate<Panel?>(CreateHorizontalPanel);
        // Tunnel routing lets the window see a key press before the focused text box does, which
        // is what lets Ctrl+V be taken here ahead of the box's own paste.
        AddHandler(KeyDownEvent, OnScreenKeyDown, RoutingStrategies.Tunnel);
        _vm.PropertyChanged += OnScreenChanged;
        // One fill now, so the reader shows the current lines before any change event arrives.
        FillReader();
    }

    /// <summary>
    /// Both template arguments are ignored: every item gets the same chip, and the chip reads its
    /// values through the named bindings.
    /// </summary>
    private static FuncDataTemplate<T> Chips<T>(string command) where T : class =>
        new((_, _) => CreateChip("IsOn", "Label", command));

    private void OnScreenChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ReaderLines))
        {
            // Post queues the rebuild on the UI thread, so it works whichever thread raised the
            // change.
            Dispatcher.UIThread.Post(FillReader);
        }
        else if (e.PropertyName == nameof(MainViewModel.ReaderCard))
        {
            // A new post starts at its top.
            Dispatcher.UIThread.Post(() => ReaderScroll.Offset = default);
        }
    }

    private void FillReader()
    {
        // A clicked link in the reader text is handed to OpenSpanLinkCommand.
        ReaderRenderer.Fill(ReaderHost, _vm.ReaderLines, link => _vm.OpenSpanLinkCommand.Execute(link));
    }

    private void OnScreenKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        // Escape is marked handled so that nothing below the window also acts on it.
        if (e.Key == Key.Escape)
        {
            _vm.BackCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.V && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0
                 && _vm.BugFormShowing)
        {
            // The picture (or the text, when there is no picture) is pasted here, not by the text box.
            e.Handled = true;
            // Control or Meta covers both Ctrl+V and Cmd+V. The task is discarded, so the key
            // handler returns without waiting. The focused text box, or null, is passed on for a
            // text paste.
            _ = TryPastePicture(FocusManager?.GetFocusedElement() as TextBox);
        }
    }

    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Handled stops the press from reaching the controls under the scrim.
        _vm?.CloseOverlaysCommand.Execute(null);
        e.Handled = true;
    }

    private async void OnChangeFolderClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || !_vm.CanChangeFolder) return;
        try
        {
            // The start folder is resolved before the picker opens.
            var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose where the game goes",
                AllowMultiple = false,
                SuggestedStartLocation = await StartFolder(_vm.InstallDir),
            });
            // Only a picked folder with a local path changes InstallDir, so cancelling the picker
            // leaves it as it was.
            if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path)
            {
                _vm.InstallDir = path;
            }
        }
        catch (Exception error)
        {
            LauncherLog.Warn("Folder picker failed: " + error.Message);
        }
    }

    // The nearest folder that exists on the way up from the install folder.
    private async Task<IStorageFolder?> StartFolder(string dir)
    {
        // Walks up from the install folder. For "D:\Games\ObdeRa\build" with only "D:\Games"
        // present, it tries the full path, then "D:\Games\ObdeRa", then "D:\Games", and stops
        // there. At the root, GetDirectoryName gives null and the loop ends. An empty dir returns
        // null at once.
        for (var at = dir; !string.IsNullOrEmpty(at); at = Path.GetDirectoryName(at))
        {
            if (Directory.Exists(at)) return await StorageProvider.TryGetFolderFromPathAsync(at);
        }
        return null;
    }

    private async void OnAddPictureClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || !_vm.CanAddPicture) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Add pictures to the report",
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("Pictures")
                    {
                        // Each extension becomes a glob pattern, for example "png" becomes
                        // "*.png".
                        Patterns = ReportPictures.Extensions.Select(x => "*." + x).ToList(),
                    },
                ],
            });
            foreach (var file in files)
            {
                // Files are added one at a time in the picked order. A failure stops the remaining
                // files and is logged below.
                await AddPictureFile(file);
            }
        }
        catch (Exception error)
        {
            LauncherLog.Warn("Picture picker failed: " + error.Message);
        }
    }

    private async void OnSaveReportClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save a copy of the report",
                SuggestedFileName = _vm.SuggestedReportName,
                DefaultExtension = "zip",
                FileTypeChoices = [new FilePickerFileType("Zip archive") { Patterns = ["*.zip"] }],
            });
            // A cancelled dialog, or a file without a local path, saves nothing.
            if (file?.TryGetLocalPath() is { } path)
            {
                _vm.SaveReportTo(path);
            }
        }
        catch (Exception error)
        {
            LauncherLog.Warn("Save picker failed: " + error.Message);
        }
    }
}
