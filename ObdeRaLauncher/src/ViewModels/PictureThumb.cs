/*
 * Wraps a report picture with a 144-pixel-wide thumbnail decoded once at construction, plus a
 * command that passes this instance to the given removal callback.
 */
using Avalonia.Media.Imaging;
using ObdeRa.Launcher.Core;

namespace ObdeRa.Launcher.ViewModels;

public sealed class PictureThumb
{
    public PictureThumb(ReportPicture picture, Action<PictureThumb> remove)
    {
        Picture = picture;
        using var ms = new MemoryStream(picture.Data);
        Thumb = Bitmap.DecodeToWidth(ms, 144);
        RemoveCommand = new Command(() => remove(this));
    }
    public ReportPicture Picture { get; }
    public Bitmap Thumb { get; }
    public Command RemoveCommand { get; }
}
