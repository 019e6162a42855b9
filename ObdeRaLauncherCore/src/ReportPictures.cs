using System.Linq;
using SkiaSharp;

namespace ObdeRa.Launcher.Core;

/// <summary>
/// Bounded ingestion for attached screenshots. Every image is decoded and
/// downscaled by us (SkiaSharp) and re-encoded as PNG (alpha) or JPEG —
/// attached files never travel byte-for-byte. Bounded in bytes AND pixels:
/// pastes, dragged files and picker picks all end at <c>Encode</c>.
/// </summary>
public static class ReportPictures
{
    public const int MaxCount = 3;
    public const int MaxSide = 2560;
    public const int MaxBytes = 4_000_000;
    public const int JpegQuality = 85;
    public const long MaxInputBytes = 64L * 1024 * 1024;
    private const long MaxPixels = 120_000_000;

    /// <summary>Decode, orient, cap the long side, re-encode smaller until it fits. Null when undecodable.</summary>
    public static ReportPicture Encode(byte[] input, string name = null)
    {
        // Empty input and anything over 64 MiB are refused before any decoding work is done.
        if (input.Length == 0 || input.Length > MaxInputBytes) return null;
        using var src = Decode(input);
        if (src == null) return null;
        var alpha = UsesAlpha(src);
        // Starts at 1.0 or below, so images are only ever shrunk. For example, 5120×2880 gives
        // 0.5, which makes 2560×1440.
        var scale = Math.Min(1.0, (double)MaxSide / Math.Max(src.Width, src.Height));
        // The first failure may only drop alpha, and every later failure shrinks by 0.8. Twelve
        // tries reach about 0.8^11 ≈ 0.086 of the starting scale.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var w = Math.Max(1, (int)Math.Round(src.Width * scale));
            var h = Math.Max(1, (int)Math.Round(src.Height * scale));
            var bytes = EncodeAt(src, w, h, alpha);
            if (bytes != null && bytes.Length <= MaxBytes)
                return new ReportPicture(NameFor(name, alpha), bytes, alpha ? "image/png" : "image/jpeg", w, h);
            // Switching to JPEG is tried before any shrinking, because it usually cuts the size
            // more than scaling does.
            if (alpha) alpha = false;      // flatten once (PNG often small anyway)
            else scale *= 0.8;
        }
        return null;                       // cannot fit under the limit
    }

    private static SKBitmap Decode(byte[] input)
    {
        using var data = SKData.CreateCopy(input);
        using var codec = SKCodec.Create(data);
        // Checks the pixel count from the header before allocating anything. The long product
        // cannot overflow, and the 120M-pixel cap bounds the Rgba8888 buffer at about 480 MB.
        if (codec == null || (long)codec.Info.Width * codec.Info.Height > MaxPixels) return null;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888,
            codec.Info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul);
        var bitmap = new SKBitmap(info);
        var result = codec.GetPixels(info, bitmap.GetPixels());
        // IncompleteInput still counts as decoded, so a truncated file yields a picture.
        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
        {
            bitmap.Dispose();
            return null;
        }
        // Orient may hand back a different bitmap and dispose this one.
        return Orient(bitmap, codec.EncodedOrigin);
    }

    /// <summary>Bake the EXIF orientation into the pixels so every viewer agrees.</summary>
    private static SKBitmap Orient(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        // Only the three pure rotations are handled. Every other origin, mirrored ones included,
        // leaves the pixels unchanged.
        var angle = origin switch
        {
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.RightTop => 90,
            SKEncodedOrigin.LeftBottom => 270,
            _ => 0,
        };
        if (angle == 0) return bitmap;
        // A quarter turn swaps width and height.
        var transpose = angle == 90 || angle == 270;
        var rotated = new SKBitmap(new SKImageInfo(
            transpose ? bitmap.Height : bitmap.Width, transpose ? bitmap.Width : bitmap.Height,
            bitmap.ColorType, bitmap.AlphaType));
        using (var canvas = new SKCanvas(rotated))
        {
            // Rotates about the centre: move to the target's centre, turn, then step back by half
            // of the source's size.
            canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
            canvas.RotateDegrees(angle);
            canvas.Translate(-bitmap.Width / 2f, -bitmap.Height / 2f);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        // The unrotated source is released here, so callers only ever hold the returned bitmap.
        bitmap.Dispose();
        return rotated;
    }

    /// <summary>Decoded alpha is not proof of transparency — only pixels that are not fully opaque are.</summary>
    private static bool UsesAlpha(SKBitmap bitmap)
    {
        if (bitmap.AlphaType == SKAlphaType.Opaque) return false;
        var span = bitmap.GetPixelSpan();
        // Decode always produces Rgba8888, so every fourth byte, starting at index 3, is alpha.
        for (var i = 3; i < span.Length; i += 4)
            if (span[i] != 255) return true;
        return false;
    }

    private static byte[] EncodeAt(SKBitmap source, int w, int h, bool alpha)
    {
        using var resized = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888,
            alpha ? SKAlphaType.Premul : SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(resized))
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true })
        {
            // When flattening, transparent areas become white rather than black in the JPEG.
            canvas.Clear(alpha ? SKColors.Transparent : SKColors.White);
            canvas.DrawBitmap(source, new SKRect(0, 0, source.Width, source.Height),
                new SKRect(0, 0, w, h), paint);
        }
        using var image = SKImage.FromBitmap(resized);
        using var data = image.Encode(alpha ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg,
            alpha ? 100 : JpegQuality);
        // A failed encode returns null, and Encode then treats that attempt as too big.
        return data?.ToArray();
    }

    /// <summary>Safe, distinctive, content-type-consistent file name.</summary>
    private static string NameFor(string name, bool png)
    {
        var stem = Path.GetFileNameWithoutExtension(name ?? "");
        // Any character that is not a letter, digit, '-' or '_' becomes '-'. For example, "my shot
        // (1).PNG" turns into "my-shot--1".
        stem = new string((stem ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');
        if (stem.Length == 0) stem = "picture";
        if (stem.Length > 60) stem = stem[..60];
        // The extension always matches the ContentType picked from the same alpha flag.
        return stem + (png ? ".png" : ".jpg");
    }

    /// <summary>
    /// Clipboard CF_DIB → the BMP file bytes an encoder can read.
    /// </summary>
    public static byte[] BmpFromDib(byte[] dib)
    {
        // 40 bytes is the smallest header this method accepts.
        if (dib.Length < 40) return null;
        var headerSize = BitConverter.ToInt32(dib, 0);
        if (headerSize < 40 || headerSize > dib.Length) return null;
        // Reads the bit depth at offset 14, the compression at 16 and the used-colours count at
        // 32.
        var bpp = BitConverter.ToInt16(dib, 14);
        var compression = BitConverter.ToInt32(dib, 16);
        var colors = BitConverter.ToInt32(dib, 32);
        var extraMasks = headerSize == 40 && compression == 3 ? 12 : 0;   // BITFIELDS after BITMAPINFOHEADER
        // At 8 bpp or below, a zero count means 2^bpp palette entries of 4 bytes each. For
        // example, 8 bpp gives 1024 bytes.
        var table = bpp <= 8 ? (colors > 0 ? colors : 1 << bpp) * 4 : colors * 4;
        // Pixel data starts after the 14-byte file header, the info header, any masks and the
        // palette. A 32-bpp BI_RGB DIB with a 40-byte header gives 54.
        var offset = 14 + headerSize + extraMasks + table;
        var file = new byte[14 + dib.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        // The total file size goes at offset 2 and the pixel offset at 10.
        BitConverter.GetBytes(file.Length).CopyTo(file, 2);
        BitConverter.GetBytes(offset).CopyTo(file, 10);
        dib.CopyTo(file, 14);
        return file;
    }

    /// <summary>The file types the picker offers.</summary>
    public static readonly string[] Extensions = { "png", "jpg", "jpeg", "webp" };
}
