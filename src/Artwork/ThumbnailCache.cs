using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace Cylevio.Server.Artwork;

/// <summary>
/// Scaled JPEG copies of artwork in the data folder's thumbs folder. A thumbnail is keyed on the
/// source's path, size and write time, so it is made once and remade when the source changes.
/// </summary>
public sealed class ThumbnailCache
{
    private readonly string _dir;

    public ThumbnailCache(string dataDir)
    {
        _dir = Path.Combine(dataDir, "thumbs");
        Directory.CreateDirectory(_dir);
    }

    /// <summary>The image scaled to a longer side of at most size; null when it can't be decoded.</summary>
    public string? GetOrCreate(string imagePath, int size) =>
        Make(imagePath, "file", size, () => File.ReadAllBytes(imagePath));

    /// <summary>The same from the picture embedded in an audio file; null when it has none.</summary>
    public string? GetOrCreateEmbedded(string trackPath, int size) =>
        Make(trackPath, "embedded", size, () =>
        {
            using var file = TagLib.File.Create(trackPath);
            return file.Tag.Pictures.FirstOrDefault()?.Data.Data;
        });

    private string? Make(string source, string kind, int size, Func<byte[]?> read)
    {
        try
        {
            var fi = new FileInfo(source);
            if (!fi.Exists) return null;
            var key = $"{kind}|{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            var target = Path.Combine(_dir, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..20] + $"-{size}.jpg");
            if (File.Exists(target)) return target;

            var bytes = read();
            if (bytes is null || bytes.Length == 0) return null;
            using var bitmap = SKBitmap.Decode(bytes);
            if (bitmap is null) return null;

            // Never enlarged: a smaller source keeps its own size.
            var scale = Math.Min(1.0, (double)Math.Max(1, size) / Math.Max(bitmap.Width, bitmap.Height));
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * scale)),
                                       Math.Max(1, (int)Math.Round(bitmap.Height * scale)));
            using var scaled = scale < 1 ? bitmap.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell)) : null;
            using var image = SKImage.FromBitmap(scaled ?? bitmap);
            using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            if (jpeg is null) return null;

            // Written aside and moved in, so a reader never sees half a thumbnail.
            var tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(tmp, jpeg.ToArray());
            File.Move(tmp, target, overwrite: true);
            return target;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
