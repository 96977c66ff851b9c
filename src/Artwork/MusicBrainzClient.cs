namespace Cylevio.Server.Artwork;

/// <summary>
/// The music-server-shapes subset of a MusicBrainz artist entity.
/// </summary>
public sealed record MbArtistInfo(
    string? Type,
    string? Gender,
    List<MbGenre> Genres,
    List<string>? MemberMbids);

/// <summary>
/// The music-server-shapes subset of a MusicBrainz release-group entity — for an album.
/// </summary>
public sealed record MbReleaseGroupInfo(
    List<MbGenre> Genres,
    int? Year);
