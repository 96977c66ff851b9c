/*
 * Builds a fixed music library on disk for the tests and offers helpers that write tagged WAV
 * files and make and measure images. Both roots hold Alpha Band/First Light with a 300×200
 * folder.jpg. Only Root1 adds Double Set split into CD1 and CD2, and the Beta Solo and Gamma Trio
 * albums whose covers exist only as embedded pictures. Root1 also gets a 500×250 folder.jpg beside
 * Beta Solo's album folder, and Broken, an .mp3 that holds plain text.
 */
using SkiaSharp;

namespace Cylevio.Server.Tests;

/// <summary>
/// A small music library on disk: short silent WAV files tagged with TagLib in Artist/Album
/// folders, a folder.jpg cover, a CD1/CD2 album, albums whose art is only embedded, a file that
/// is not audio, and the same album under a second root.
/// </summary>
public sealed class Library
{
    public string Root1 { get; }
    public string Root2 { get; }
    /// <summary>
    /// Path of the text-only .mp3 under Misc/Junk.
    /// </summary>
    public string Broken { get; }

    /// <summary>
    /// seconds sets the length of most tracks. Long Road is three times it, so 3.6 s at the default
    /// 1.2.
    /// </summary>
    public Library(string baseDir, double seconds = 1.2)
    {
        Root1 = Path.Combine(baseDir, "music1");
        Root2 = Path.Combine(baseDir, "music2");
        foreach (var root in new[] { Root1, Root2 })
        {
            var album = Path.Combine(root, "Alpha Band", "First Light");
            Wav(Path.Combine(album, "01 - Dawn.wav"), seconds, "Dawn", "Alpha Band", "First Light", 1, year: 1999);
            Wav(Path.Combine(album, "02 - Morning Run.wav"), seconds, "Morning Run", "Alpha Band", "First Light", 2, year: 1999);
            Wav(Path.Combine(album, "03 - Long Road.wav"), seconds * 3, "Long Road", "Alpha Band", "First Light", 3, year: 1999);
            File.WriteAllBytes(Path.Combine(album, "folder.jpg"), Image(300, 200, SKEncodedImageFormat.Jpeg));
        }
        var set = Path.Combine(Root1, "Alpha Band", "Double Set");
        Wav(Path.Combine(set, "CD1", "01 - Side One.wav"), seconds, "Side One", "Alpha Band", "Double Set", 1, year: 2004);
        Wav(Path.Combine(set, "CD2", "01 - Side Two.wav"), seconds, "Side Two", "Alpha Band", "Double Set", 1, year: 2004);
        Wav(Path.Combine(Root1, "Beta Solo", "Ramón Sings", "01 - Señor Blue.wav"), seconds, "Señor Blue", "Beta Solo", "Ramón Sings", 1,
            picture: Image(120, 90, SKEncodedImageFormat.Png));
        // This cover sits in the artist folder, not inside Ramón Sings, whose own art is only the
        // embedded 120×90 PNG.
        File.WriteAllBytes(Path.Combine(Root1, "Beta Solo", "folder.jpg"), Image(500, 250, SKEncodedImageFormat.Jpeg));
        Wav(Path.Combine(Root1, "Gamma Trio", "Quiet Hours", "01 - Hush.wav"), seconds, "Hush", "Gamma Trio", "Quiet Hours", 1,
            picture: Image(80, 80, SKEncodedImageFormat.Png));
        Broken = Path.Combine(Root1, "Misc", "Junk", "broken.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(Broken)!);
        File.WriteAllText(Broken, "this is not audio");
    }

    /// <summary>
    /// Writes a RIFF/WAVE header with all-zero sample data, then adds an ID3v2 tag through TagLib.
    /// A picture is only attached when one is given.
    /// </summary>
    public static void Wav(string path, double seconds, string title, string artist, string album, uint track,
        uint year = 0, byte[]? picture = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        const int rate = 8000;
        // data is the byte count of the samples, at two bytes each. For example, 1.2 s gives
        // (int)9600 × 2 = 19200 bytes, and the RIFF size written next is 36 + 19200 = 19236.
        var data = (int)(rate * seconds) * 2;
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
        }
        using var f = TagLib.File.Create(path);
        var tag = f.GetTag(TagLib.TagTypes.Id3v2, true);
        tag.Title = title;
        tag.Performers = new[] { artist };
        tag.AlbumArtists = new[] { artist };
        tag.Album = album;
        tag.Track = track;
        tag.Year = year;
        if (picture is not null)
            tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(picture)) { Type = TagLib.PictureType.FrontCover, MimeType = "image/png" } };
        f.Save();
    }

    /// <summary>
    /// Encodes a solid-colour image of the given size at quality 90, so the tests can tell images
    /// apart by their dimensions alone.
    /// </summary>
    public static byte[] Image(int width, int height, SKEncodedImageFormat format)
    {
        using var bmp = new SKBitmap(width, height);
        bmp.Erase(new SKColor(30, 120, 200));
        using var img = SKImage.FromBitmap(bmp);
        return img.Encode(format, 90).ToArray();
    }

    /// <summary>Width and height of an encoded image.</summary>
    public static (int Width, int Height) Size(byte[] bytes)
    {
        // Decodes the whole bitmap just to read its size.
        using var bmp = SKBitmap.Decode(bytes);
        return (bmp.Width, bmp.Height);
    }
}
