using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using SkiaSharp;

namespace SolroTix.Server.Services;

/// <summary>
/// Thumbnail generation and storage: a small and a medium JPEG per asset.
/// </summary>
public sealed class ThumbStore(
    SettingsStore settings, AppPaths paths, ILogger<ThumbStore> log)
{
    public const int SmallSize = 400;
    public const int MediumSize = 1600;
    public const string FolderName = ".thumbs";

    /// <summary>
    /// The folder with generated files. It lives in the storage itself — not in
    /// the service folder — because the files are bound to the assets in it.
    /// </summary>
    public string Root => Path.Combine(settings.Current.StoragePath, FolderName);

    /// <summary>
    /// Assets are grouped 1000 per folder by id, e.g. asset 123456 at size 's' goes to
    /// .thumbs\123\123456_s.jpg.
    /// </summary>
    public string PathFor(long assetId, char size) =>
        Path.Combine(Root, (assetId / 1000).ToString(), $"{assetId}_{size}.jpg");

    /// <summary>
    /// Creates the folder with generated files and hides it in Explorer.
    /// Hidden is not protection from anything, it just does not show up in a casual browse.
    /// </summary>
    public void EnsureRoot()
    {
        var dir = Directory.CreateDirectory(Root);
        if (OperatingSystem.IsWindows() && !dir.Attributes.HasFlag(FileAttributes.Hidden))
            dir.Attributes |= FileAttributes.Hidden;
    }

    /// <summary>
    /// Moves the thumbnails from the old <c>data\thumbs</c> folder into the
    /// storage. No regeneration happens — the same files at the same paths.
    /// </summary>
    public void MoveLegacyThumbs()
    {
        var legacy = Path.Combine(paths.DataDir, "thumbs");
        if (!Directory.Exists(legacy)) return;

        EnsureRoot();
        var moved = 0;
        foreach (var src in Directory.EnumerateFiles(legacy, "*.jpg", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(Root, Path.GetRelativePath(legacy, src));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // The count covers both cases, so it is the number of legacy files handled, not only
            // those moved.
            if (File.Exists(dst)) File.Delete(src);  // one is already in place
            else File.Move(src, dst);
            moved++;
        }
        // Anything left that is not a .jpg is deleted with the folder, not moved.
        Directory.Delete(legacy, recursive: true);
        log.LogInformation("Thumbnails moved to {Root}: {Count} files", Root, moved);
    }

    /// <param name="sourcePath">Absolute path of the original</param>
    /// <returns>Original dimensions, or null if the format is not supported</returns>
    public (int W, int H)? Generate(long assetId, string sourcePath)
    {
        using var codec = SKCodec.Create(sourcePath);
        if (codec == null) return null;

        var origin = codec.EncodedOrigin;
        // These four origins are the 90° and 270° rotations, where width and height trade places
        // once the image is upright.
        var swapped = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                              or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var (w, h) = (codec.Info.Width, codec.Info.Height);

        // Let the codec do the downsampling when it can (JPEG). Otherwise decode
        // at full size and resize.
        var scale = Math.Clamp((float)MediumSize / Math.Max(w, h), 0.125f, 1f);
        // Example: 4000×3000 gives 1600/4000 = 0.4. A 20000-wide image would give 0.08, which is
        // clamped to 1/8, and SaveResized does the rest. The upper bound of 1 keeps small images
        // from being enlarged.
        var decodeSize = codec.GetScaledDimensions(scale);
        var info = new SKImageInfo(decodeSize.Width, decodeSize.Height, SKColorType.Rgba8888, SKAlphaType.Premul);

        using var decoded = new SKBitmap(info);
        // A truncated file still gives a thumbnail of whatever part decoded.
        if (codec.GetPixels(info, decoded.GetPixels()) is not (SKCodecResult.Success
                                                               or SKCodecResult.IncompleteInput))
            return null;

        using var upright = Orient(decoded, origin);

        // Both sizes are made from the same upright bitmap, so the image is decoded and rotated
        // only once.
        SaveResized(upright, MediumSize, PathFor(assetId, 'm'), 82);
        SaveResized(upright, SmallSize, PathFor(assetId, 's'), 78);

        // These are the dimensions of the upright original, e.g. 4000×3000 stored with RightTop
        // comes back as (3000, 4000).
        return swapped ? (h, w) : (w, h);
    }

    private static void SaveResized(SKBitmap src, int maxSide, string path, int quality)
    {
        // Example: 1600×1200 at maxSide 400 gives 0.25, so 400×300. Max(1, …) keeps a very thin
        // image from rounding to zero.
        var scale = Math.Min(1f, (float)maxSide / Math.Max(src.Width, src.Height));
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));

        // The copy lets `resized` be disposed the same way in both branches without touching the
        // source.
        using var resized = scale < 1f
            ? src.Resize(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))!
            : src.Copy();
        using var image = SKImage.FromBitmap(resized);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written under another name and then moved over, so a reader never sees a
        // half-written JPEG and an old thumbnail is replaced in one step.
        var tmp = path + ".tmp";
        using (var stream = File.Create(tmp)) data.SaveTo(stream);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Makes the bitmap come out upright — the EXIF orientation only says how it must be rotated.</summary>
    private static SKBitmap Orient(SKBitmap src, SKEncodedOrigin origin)
    {
        // A copy, not `src` itself, because the caller disposes both bitmaps.
        if (origin == SKEncodedOrigin.TopLeft) return src.Copy();

        var swaps = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
        var dst = new SKBitmap(swaps ? src.Height : src.Width, swaps ? src.Width : src.Height, isOpaque: false);
        using var canvas = new SKCanvas(dst);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: canvas.Translate(dst.Width, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: canvas.Translate(dst.Width, dst.Height); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft: canvas.Translate(0, dst.Height); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop: canvas.Translate(dst.Width, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(dst.Width, dst.Height);
                canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, dst.Height); canvas.RotateDegrees(270); break;
        }
        using var image = SKImage.FromBitmap(src);
        canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear));
        return dst;
    }
}
