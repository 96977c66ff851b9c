using SkiaSharp;

namespace Cylevio.Server.Artwork;

/// <summary>Artist photos set by hand: uploaded, fetched from an address, or copied from another artist.</summary>
public sealed class ArtistPhotoStore
{
    private readonly ArtworkOptions _opts;
    private readonly IHttpClientFactory _httpFactory;

    public ArtistPhotoStore(ArtworkOptions opts, IHttpClientFactory httpFactory)
    {
        _opts = opts;
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// Saves the bytes under the artwork folder when they decode as an image. Each photo gets a new
    /// file name, so the one it replaces is never overwritten in place.
    /// </summary>
    public async Task<(string? path, string? error)> SaveThumbAsync(long id, string name, byte[] bytes, CancellationToken ct)
    {
        using (var data = SKData.CreateCopy(bytes))
        using (var codec = SKCodec.Create(data))
        {
            if (codec is null)
                return (null, $"That file isn't a picture Cylevio can read, so {name} keeps the current photo.");
            var ext = codec.EncodedFormat switch
            {
                SKEncodedImageFormat.Png => ".png",
                SKEncodedImageFormat.Webp => ".webp",
                SKEncodedImageFormat.Jpeg => ".jpg",
                _ => null,
            };
            // Formats the art endpoints don't serve are stored as JPEG.
            if (ext is null)
            {
                using var bitmap = SKBitmap.Decode(bytes);
                using var image = SKImage.FromBitmap(bitmap);
                using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 90);
                bytes = jpeg.ToArray();
                ext = ".jpg";
            }

            var dir = Path.Combine(_opts.ArtworkDir, "photos");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"artist-{id}-{DateTime.UtcNow.Ticks:x}{ext}");
            await File.WriteAllBytesAsync(path, bytes, ct);
            return (path, null);
        }
    }

    /// <summary>Fetches an absolute http(s) address with the "artwork" client.</summary>
    public async Task<(byte[]? bytes, string? error)> DownloadAsync(string? url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return (null, "Enter a full web address starting with http:// or https://.");
        try
        {
            using var resp = await _httpFactory.CreateClient("artwork").GetAsync(uri, ct);
            if (!resp.IsSuccessStatusCode)
                return (null, $"The address answered {(int)resp.StatusCode} {resp.ReasonPhrase}.");
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            return bytes.Length == 0 ? (null, "The address sent back nothing.") : (bytes, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (null, "Couldn't download that address: " + ex.Message); }
    }
}
