/*
 * Turns library rows into anonymous objects for JSON replies, copying the row fields under
 * camelCase names and adding relative URLs to the art and stream endpoints, each built from the
 * row's own id.
 */
using Cylevio.Server.Core;

namespace Cylevio.Server.Api;

/// <summary>Shapes the library rows for the web UI, with art URLs filled in.</summary>
public static class Dtos
{
    public static object Album(AlbumRow a) => new
    {
        id = a.Id, title = a.Title, artistId = a.ArtistId, artistName = a.ArtistName,
        year = a.Year, trackCount = a.TrackCount, totalDurationMs = a.TotalDurationMs,
        isFavourite = a.IsFavourite,
        artUrl = $"/api/art/album/{a.Id}"
    };

    /// <summary>
    /// The thumb URL is always given, but the backdrop and logo URLs are null unless the row has a
    /// stored path for them, so the client can skip images that don't exist.
    /// </summary>
    public static object Artist(ArtistRow a) => new
    {
        id = a.Id, name = a.Name, albumCount = a.AlbumCount, trackCount = a.TrackCount,
        thumbUrl = $"/api/art/artist/{a.Id}?type=thumb",
        backdropUrl = a.BackdropPath != null ? $"/api/art/artist/{a.Id}?type=backdrop" : null,
        logoUrl = a.LogoPath != null ? $"/api/art/artist/{a.Id}?type=logo" : null
    };

    /// <summary>
    /// artUrl uses the album's art, so a track with no AlbumId gets null, while streamUrl is always
    /// set from the track id.
    /// </summary>
    public static object Track(TrackRow t) => new
    {
        id = t.Id, title = t.Title, trackArtist = t.TrackArtistName,
        artistId = t.ArtistId, artistName = t.ArtistName,
        albumId = t.AlbumId, albumTitle = t.AlbumTitle,
        year = t.Year, trackNo = t.TrackNo, discNo = t.DiscNo,
        durationMs = t.DurationMs, codec = t.Codec, sampleRate = t.SampleRate,
        bitDepth = t.BitDepth, channels = t.Channels, bitrate = t.Bitrate,
        isUnreadable = t.IsUnreadable, isFavourite = t.IsFavourite, crateCount = t.CrateCount,
        artUrl = t.AlbumId != null ? $"/api/art/album/{t.AlbumId}" : null,
        streamUrl = $"/api/stream/{t.Id}"
    };
}
