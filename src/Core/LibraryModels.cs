/*
 * Declares mutable data holders with no behaviour: rows for artists, albums, tracks, crates and
 * duplicates, aggregate counts, an AutoDJ request, and progress snapshots for the scan and the
 * photo, tag and artwork passes. Non-nullable strings start as empty strings (or "?" for Codec),
 * so they are never null unless assigned so, while nullable members mark values that may be
 * absent. The three enrichment progress types share the same EnrichState, Processed, Errors,
 * Current and start/finish fields.
 */
namespace Cylevio.Server.Core;

// Row and status models for the library — plain DTOs.

public sealed class ArtistRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Kept apart from Name, and like it initialised to an empty string rather than null.
    /// </summary>
    public string SortName { get; set; } = "";
    public string? ThumbPath { get; set; }
    public string? BackdropPath { get; set; }
    public string? LogoPath { get; set; }
    /// <summary>
    /// Plain settable counts; nothing in this class keeps them consistent with any other data.
    /// </summary>
    public int AlbumCount { get; set; }
    public int TrackCount { get; set; }
}

public sealed class AlbumRow
{
    public long Id { get; set; }
    public long ArtistId { get; set; }
    public string ArtistName { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Nullable, so an unknown year is distinct from the value 0.
    /// </summary>
    public int? Year { get; set; }
    public string? CoverPath { get; set; }
    public int TrackCount { get; set; }
    /// <summary>
    /// A long in milliseconds, so totals past the int limit of 2,147,483,647 ms (about 24.8 days)
    /// still fit.
    /// </summary>
    public long TotalDurationMs { get; set; }
    public bool IsFavourite { get; set; }
}

public sealed class TrackRow
{
    public long Id { get; set; }
    /// <summary>
    /// Both ids are nullable here, unlike AlbumRow.ArtistId, so a track row can exist without an
    /// album or artist id.
    /// </summary>
    public long? AlbumId { get; set; }
    public long? ArtistId { get; set; }
    /// <summary>
    /// Nullable, unlike ArtistName below, which always starts as an empty string.
    /// </summary>
    public string? TrackArtistName { get; set; }
    public string Title { get; set; } = "";
    public string AlbumTitle { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public int? Year { get; set; }
    public int? TrackNo { get; set; }
    public int? DiscNo { get; set; }
    public long DurationMs { get; set; }
    /// <summary>
    /// These audio properties are all nullable, so a missing value stays null rather than becoming
    /// 0.
    /// </summary>
    public string? Codec { get; set; }
    public int? SampleRate { get; set; }
    public int? BitDepth { get; set; }
    public int? Channels { get; set; }
    public int? Bitrate { get; set; }
    public bool HasCover { get; set; }
    public bool IsUnreadable { get; set; }
    public bool IsFavourite { get; set; }
    public int CrateCount { get; set; }
}

public sealed class CrateRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long UpdatedAt { get; set; }
    public int TrackCount { get; set; }
    /// <summary>
    /// Both cover references are nullable and independent; either, both or neither may be set.
    /// </summary>
    public long? CoverTrackId { get; set; }
    public long? CoverAlbumId { get; set; }
}

/// <summary>
/// As a positional record it has value equality and init-only properties, unlike the mutable
/// classes in this file; the length bounds are nullable seconds, while Word is a non-nullable
/// string.
/// </summary>
public record AutoDjRequest(
    long? SeedTrackId, bool StickGenre, bool PickWord, string Word,
    bool StickArtist, bool StickYear, int YearWindow,
    int? LengthMinSec, int? LengthMaxSec,
    bool Group, bool Solo, bool Male, bool Female, int Size);

public sealed class DupRow
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public int? Year { get; set; }
    public int TrackCount { get; set; }
    public string? CoverPath { get; set; }
    public string? FolderPath { get; set; }
    /// <summary>
    /// Non-nullable and initialised to an empty string.
    /// </summary>
    public string Sig { get; set; } = "";
}

public sealed class NameCount
{
    public string Name { get; set; } = "";
    public long Albums { get; set; }
    public long Tracks { get; set; }
}

public sealed class CodecCount
{
    /// <summary>
    /// Defaults to "?" rather than an empty string.
    /// </summary>
    public string Codec { get; set; } = "?";
    public long Count { get; set; }
}

public sealed class DecadeCount
{
    /// <summary>
    /// A plain int with no rounding applied here.
    /// </summary>
    public int Decade { get; set; }
    public long Albums { get; set; }
}

public sealed class ScanStatus
{
    public ScanState State { get; set; }
    public long FilesSeen { get; set; }
    public long Total { get; set; }
    public string? Phase { get; set; }
    public long TracksUpserted { get; set; }
    public long Unchanged { get; set; }
    public long Errors { get; set; }
    public string? CurrentRoot { get; set; }
    /// <summary>
    /// Nullable, so an unset time is distinct from any real timestamp.
    /// </summary>
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public long ElapsedMs { get; set; }
    /// <summary>
    /// A double set by the caller; it is not derived from ElapsedMs or FilesSeen inside this class.
    /// </summary>
    public double FilesPerSecond { get; set; }
}

public sealed class ArtistPhotoRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Nullable, so an artist row can exist without an Mbid.
    /// </summary>
    public string? Mbid { get; set; }
}

public sealed class ArtistPhotoItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? SourceUrl { get; set; }
}

public sealed class ArtistPhotoManageItem
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Source { get; set; }
    public string? SourceUrl { get; set; }
    public bool HasPhoto { get; set; }
}

public sealed class PhotoEnrichStatus
{
    public EnrichState State { get; set; }
    public int Total { get; set; }
    public int Processed { get; set; }
    public int PhotosAdded { get; set; }
    public int NotFound { get; set; }
    public int Errors { get; set; }
    public string? Current { get; set; }
    /// <summary>
    /// Plain long values, unlike the nullable DateTimeOffset times of ScanStatus, so an unset time
    /// here reads as 0.
    /// </summary>
    public long StartedMs { get; set; }
    public long FinishedMs { get; set; }
}

/// <summary>
/// Tag pass progress; Classified counts artists given a kind or a gender, YearsAdded albums whose
/// year was filled.
/// </summary>
public sealed class TagEnrichStatus
{
    public EnrichState State { get; set; }
    public string? Phase { get; set; }
    public int Total { get; set; }
    public int Processed { get; set; }
    public int GenresAdded { get; set; }
    public int Classified { get; set; }
    public int YearsAdded { get; set; }
    public int NotFound { get; set; }
    public int Errors { get; set; }
    public string? Current { get; set; }
    public long StartedMs { get; set; }
    public long FinishedMs { get; set; }
}

/// <summary>
/// Find-missing-artwork progress; Found counts albums and artists that got at least one image.
/// </summary>
public sealed class ArtworkEnrichStatus
{
    public EnrichState State { get; set; }
    public string? Phase { get; set; }
    public int Total { get; set; }
    public int Processed { get; set; }
    public int Found { get; set; }
    public int NotFound { get; set; }
    public int Errors { get; set; }
    public string? Current { get; set; }
    public long StartedMs { get; set; }
    public long FinishedMs { get; set; }
}

/// <summary>One enrichment_tags row: type is genre, kind or gender (see TagType).</summary>
public sealed class EntityTag
{
    public string Type { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// An int with no range enforced by this class.
    /// </summary>
    public int Score { get; set; }
}

public sealed class ArtistTagRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Mbid { get; set; }
}

public sealed class AlbumTagRow
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public int? Year { get; set; }
    /// <summary>
    /// Nullable like Year, so either may be missing on its own.
    /// </summary>
    public string? Mbid { get; set; }
}

/// <summary>
/// An album with no cover file; TrackPath is its first present track, for the fingerprint lookup.
/// </summary>
public sealed class AlbumEnrichRow
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public long ArtistId { get; set; }
    public string ArtistName { get; set; } = "";
    public string? TrackPath { get; set; }
}

public sealed class ArtistEnrichRow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Mbid { get; set; }
    /// <summary>
    /// A plain settable int; nothing here ties it to ArtistRow.TrackCount.
    /// </summary>
    public int TrackCount { get; set; }
}
