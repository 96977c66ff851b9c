namespace Cylevio.Server.Artwork;

/// <summary>
/// The parts of a MusicBrainz artist entity that the tag pass uses.
/// </summary>
public sealed record MbArtistInfo(
    string? Type,
    string? Gender,
    List<MbGenre> Genres,
    List<string>? MemberMbids);

/// <summary>
/// The parts of a MusicBrainz release-group entity that the tag pass uses — for an album.
/// </summary>
public sealed record MbReleaseGroupInfo(
    List<MbGenre> Genres,
    int? Year);

/// <summary>A MusicBrainz genre with its vote count.</summary>
public sealed record MbGenre(string Name, int Count);

/// <summary>
/// The ids of a matched release; any of them may be null when MusicBrainz left it out.
/// </summary>
public sealed record MbRelease(string? ReleaseMbid, string? ReleaseGroupMbid, string? ArtistMbid);
