/*
 * Reads one audio file's tags and stream properties into a TrackTags through TagLibSharp. Strings
 * pass through Text.Clean, and unsigned tag numbers are cast to int, with 0 where nothing is
 * given. Any exception from opening or reading becomes a null result, with its message handed back
 * through error.
 */
using Cylevio.Server.Core;

namespace Cylevio.Server.Scanning;

/// <summary>What the scan takes from one audio file. Numbers are 0 when the file doesn't say.</summary>
public sealed class TrackTags
{
    public string? Title { get; set; }
    public string? Performer { get; set; }
    public string? Album { get; set; }
    public string? AlbumArtist { get; set; }
    public int TrackNo { get; set; }
    public int DiscNo { get; set; }
    public int Year { get; set; }
    public long DurationMs { get; set; }
    public int SampleRate { get; set; }
    public int BitDepth { get; set; }
    public int Channels { get; set; }
    public int Bitrate { get; set; }
    public bool HasEmbeddedArt { get; set; }
}

/// <summary>Tags and audio properties through TagLibSharp.</summary>
public static class MetadataReader
{
    /// <summary>Null, with TagLib's message as the error, for a file it can't read.</summary>
    public static TrackTags? TryRead(string path, out string? error)
    {
        try
        {
            // The file is disposed as soon as the values have been copied out.
            using var file = TagLib.File.Create(path);
            var tag = file.Tag;
            var props = file.Properties;
            error = null;
            // Properties may be null, hence the 0 fallbacks. Any picture in the tag counts as
            // embedded art.
            return new TrackTags
            {
                Title = Text.Clean(tag.Title),
                Performer = Text.Clean(tag.FirstPerformer),
                Album = Text.Clean(tag.Album),
                AlbumArtist = Text.Clean(tag.FirstAlbumArtist),
                TrackNo = (int)tag.Track,
                DiscNo = (int)tag.Disc,
                Year = (int)tag.Year,
                DurationMs = (long)(props?.Duration.TotalMilliseconds ?? 0),
                SampleRate = props?.AudioSampleRate ?? 0,
                BitDepth = props?.BitsPerSample ?? 0,
                Channels = props?.AudioChannels ?? 0,
                Bitrate = props?.AudioBitrate ?? 0,
                HasEmbeddedArt = tag.Pictures.Length > 0,
            };
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
