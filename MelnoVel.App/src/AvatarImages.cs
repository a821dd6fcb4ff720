using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelnoVel.App;

/// <summary>
/// Prepares a profile photo the same way on every client: decode → honour EXIF
/// orientation → centre-crop the square → 256px → re-encode as a flattened JPEG:
/// one canonical file, so the same picture on two machines is the same bytes.
/// </summary>
public static class AvatarImages
{
    /// <summary>Upper bound on the source file we are willing to decode.</summary>
    public const long MaxSourceBytes = 40_000_000;

    public static byte[] Prepare(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) { throw new FileNotFoundException("Image introuvable.", path); }
        // The size check runs before the file is read, so an oversized file is never loaded into
        // memory.
        if (info.Length > MaxSourceBytes) { throw new InvalidDataException("Image trop lourde (40 Mo au maximum)."); }

        var source = File.ReadAllBytes(path);
        // 1 means no rotation and is kept when the format carries no orientation.
        int orientation = 1;
        int sourceWidth = 0;
        try
        {
            using var stream = new MemoryStream(source);
            // DelayCreation reads the metadata without decoding the pixels.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            sourceWidth = frame.PixelWidth;
            if (frame.Metadata
                is BitmapMetadata { } meta
                && meta.GetQuery("System.Photo.Orientation") is ushort o)
            {
                orientation = o;
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
                                       or ArgumentException or IOException)
        {
            // No EXIF (PNG/WebP/BMP) — orientation stays 1.
        }

        // Downscale while decoding: a 50 Mpx phone photo never becomes a 50 Mpx bitmap.
        var decoder = new BitmapImage();
        decoder.BeginInit();
        decoder.StreamSource = new MemoryStream(source);
        // OnLoad decodes everything at EndInit, so the bitmap no longer needs the stream and can
        // be frozen.
        decoder.CacheOption = BitmapCacheOption.OnLoad;
        decoder.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Setting only the width keeps the aspect ratio: 4000×3000 decodes as 1024×768.
        if (sourceWidth == 0 || sourceWidth > 1024)
        {
            decoder.DecodePixelWidth = 1024; // still >256 after an EXIF 90° turn of a wide shot
        }
        decoder.EndInit();
        decoder.Freeze();

        BitmapSource image = decoder;
        // Only the pure rotations 3, 6 and 8 are applied; any other value leaves the image as
        // decoded.
        double angle = orientation switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
        if (angle != 0)
        {
            image = new TransformedBitmap(image, new RotateTransform(angle));
        }

        // Centre square crop — the avatar box is square.
        int side = Math.Min(image.PixelWidth, image.PixelHeight);
        // Sources whose short side is under 32 px are refused.
        if (side < 32)
        {
            throw new InvalidDataException("Image trop petite.");
        }
        // For 1024×768 the side is 768 and the crop starts at (128, 0).
        var square = new CroppedBitmap(image, new System.Windows.Int32Rect((image.PixelWidth - side) / 2,
                                                            (image.PixelHeight - side) / 2, side, side));
        // For side 768 the scale is 0.333, giving 256×256. A side of 256 or less is kept as is, so
        // output sides range from 32 to 256.
        double target = 256.0 / side;
        BitmapSource fit = target < 1.0
            ? new TransformedBitmap(square, new ScaleTransform(target, target))
            : square; // never upscale a small source

        // Flatten transparency onto the panel colour so the stored file never depends on a
        // viewer's alpha compositing rules.
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x0F, 0x1A, 0x2C)), null,
                                  new System.Windows.Rect(0, 0, fit.PixelWidth, fit.PixelHeight));
            context.DrawImage(fit, new System.Windows.Rect(0, 0, fit.PixelWidth, fit.PixelHeight));
        }

        // At 96 DPI one device-independent unit is one pixel, so the rectangles above cover the
        // bitmap exactly.
        var bitmap = new RenderTargetBitmap(fit.PixelWidth, fit.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        var prepared = output.ToArray();

        // The final word on whether the cloud would accept it.
        string? rejection = MelnoVel.Account.AvatarRules.Check(prepared);
        if (rejection != null) { throw new InvalidDataException(rejection); }
        return prepared;
    }

    /// <summary>Decodes canonical avatar bytes for display; null when they cannot be shown.</summary>
    public static ImageSource? FromBytes(byte[] data)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = new MemoryStream(data);
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Canonical avatars are at most 256 px wide, so this only bounds other input.
            image.DecodePixelWidth = 256;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidOperationException
                                       or ArgumentException)
        {
            return null;
        }
    }
}
