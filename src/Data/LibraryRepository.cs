/*
 * Gives the server read and write access to the SQLite music library through Dapper. It covers
 * scan roots, albums, artists and tracks, artwork paths, MusicBrainz tags, favourites, app
 * metadata, play history, crates and an AutoDJ crate builder, plus diagnostics and dashboard
 * figures. Each method that touches the database opens its own connection from the injected
 * Database and disposes it on return, so calls share no connection state. Tag replacement and the
 * crate edits run inside a transaction, so a failure part-way commits nothing. Listings filter on
 * is_present = 1 so rows for vanished files drop out, while most single-id lookups do not filter
 * on it.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Cylevio.Server.Core;

namespace Cylevio.Server.Data;

public sealed class LibraryRepository
{
    /// <summary>
    /// Sole source of connections; every query here goes through its Open method.
    /// </summary>
    private readonly Database _db;
    public LibraryRepository(Database db) => _db = db;

    // ---- roots ----
    public IEnumerable<object> GetRoots()
    {
        using var con = _db.Open();
        // Columns are aliased to PascalCase so the dynamic rows expose Id, Path and so on, and are
        // then re-shaped into camelCase objects for the client. ToList builds the list while the
        // connection is still open.
        return con.Query("SELECT id Id, path Path, display_name DisplayName, last_scan_utc LastScanUtc FROM roots ORDER BY id;")
                  .Select(r => new { id = r.Id, path = r.Path, name = r.DisplayName, lastScanUtc = r.LastScanUtc }).ToList();
    }

    /// <summary>
    /// Returns false only for null, empty or whitespace input. It returns true even when INSERT OR
    /// IGNORE skips a conflicting row, so true does not mean a new root was added.
    /// </summary>
    public bool AddRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        using var con = _db.Open();
        // TrimEnd strips trailing separators first so GetFileName yields the last folder name,
        // e.g. "D:\Music\Rock\" gives "Rock" instead of an empty name.
        con.Execute("INSERT OR IGNORE INTO roots(path, display_name) VALUES(@p, @d);",
                    new { p = path, d = Path.GetFileName(path.TrimEnd('\\', '/')) });
        return true;
    }

    /// <summary>
    /// Likely-duplicate album entries: present rows that share an album-artist + album title but are
    /// separate rows, which usually means the same folder was scanned under two roots.
    /// READ-ONLY: it lists candidate groups for the client to review; nothing is deleted.
    /// </summary>
    public object GetDuplicates()
    {
        using var con = _db.Open();
        // Sig joins artist sort_name and album sort_title with a char(1) separator, so "ab"+"c"
        // and "a"+"bc" cannot produce the same key. The IN subquery keeps only signatures held by
        // more than one present album. Placeholder titles are excluded on both sides so every
        // untitled album is not reported as a duplicate of the others.
        var rows = con.Query<DupRow>(@"SELECT al.id Id, al.title Title, ar.name ArtistName, al.year Year,
       al.track_count TrackCount, al.cover_path CoverPath, al.folder_path FolderPath,
       (ar.sort_name || char(1) || al.sort_title) Sig
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.is_present = 1 AND al.sort_title NOT IN ('', 'unknown album', 'unknown', 'untitled')
  AND (ar.sort_name || char(1) || al.sort_title) IN (
      SELECT (ar2.sort_name || char(1) || al2.sort_title)
      FROM albums al2 JOIN artists ar2 ON ar2.id = al2.artist_id
      WHERE al2.is_present = 1 AND al2.sort_title NOT IN ('', 'unknown album', 'unknown', 'untitled')
      GROUP BY ar2.sort_name, al2.sort_title HAVING COUNT(*) > 1)
ORDER BY ar.sort_name, al.sort_title, al.id;").ToList();
        // Groups in memory on the same Sig. The first row of each group supplies the display
        // artist and title, and the largest groups come first. The cover URL is built from the
        // album id whether or not a cover exists.
        var groups = rows.GroupBy(r => r.Sig).Select(g => new
        {
            artist = g.First().ArtistName, title = g.First().Title, count = g.Count(),
            albums = g.Select(a => new { id = a.Id, year = a.Year, trackCount = a.TrackCount, folder = a.FolderPath, cover = $"/api/art/album/{a.Id}" }).ToList(),
        }).OrderByDescending(g => g.count).ThenBy(g => g.artist).ThenBy(g => g.title).ToList();
        // albumCount totals the rows across all groups, e.g. one group of 2 and one of 3 give
        // groupCount 2 and albumCount 5.
        return new { groupCount = groups.Count, albumCount = rows.Count, groups };
    }

    /// <summary>
    /// Albums with no cover file: id, title, artist, and a representative track path so the caller
    /// can look up artwork for them. Cheap local query.
    /// </summary>
    public List<AlbumEnrichRow> GetAlbumsMissingCover()
    {
        using var con = _db.Open();
        // TrackPath picks the first present track by disc, then track number, then id. It is NULL
        // when the album has no present tracks.
        return con.Query<AlbumEnrichRow>(@"SELECT al.id Id, al.title Title, al.artist_id ArtistId, ar.name ArtistName,
       (SELECT t.path FROM tracks t WHERE t.album_id=al.id AND t.is_present=1
        ORDER BY t.disc_no, t.track_no, t.id LIMIT 1) TrackPath
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.is_present = 1 AND al.cover_path IS NULL
ORDER BY al.id;").ToList();
    }

    public List<ArtistEnrichRow> GetArtistsMissingArt()
    {
        using var con = _db.Open();
        // Selects artists lacking a backdrop or a logo; the thumb column plays no part in the
        // filter. The count subquery drives the ordering.
        return con.Query<ArtistEnrichRow>(@"SELECT ar.id Id, ar.name Name, ar.mbid Mbid,
       (SELECT COUNT(*) FROM tracks t WHERE t.artist_id=ar.id AND t.is_present=1) TrackCount
FROM artists ar
WHERE ar.is_present = 1 AND (ar.backdrop_path IS NULL OR ar.logo_path IS NULL)
ORDER BY TrackCount DESC, ar.sort_name;   -- biggest/most-visible artists first").ToList();
    }

    public void SetAlbumCover(long id, string coverPath, string? mbid)
    {
        using var con = _db.Open();
        // cover_path is always overwritten. The mbid changes only when a non-null one is passed,
        // and a new value replaces an existing one, unlike SetArtistPhoto, which keeps the stored
        // mbid.
        con.Execute("UPDATE albums SET cover_path=@p, mbid=COALESCE(@m, mbid) WHERE id=@id;",
                    new { p = coverPath, id, m = mbid });
    }

    public void SetArtistArt(long id, string? thumb, string? backdrop, string? logo, string? mbid)
    {
        using var con = _db.Open();
        // Each art column is replaced only when its argument is non-null, so a call carrying only
        // a backdrop leaves the thumb and logo untouched. thumb_source becomes 'fanart' only when
        // a thumb is supplied.
        con.Execute(@"UPDATE artists SET
    thumb_path    = COALESCE(@t, thumb_path),
    backdrop_path = COALESCE(@b, backdrop_path),
    logo_path     = COALESCE(@l, logo_path),
    thumb_source  = CASE WHEN @t IS NOT NULL THEN 'fanart' ELSE thumb_source END,
    mbid          = COALESCE(@m, mbid)
WHERE id=@id;", new { t = thumb, b = backdrop, l = logo, m = mbid, id });
    }

    /// <summary>Store an artist photo from the given source as the main thumb.</summary>
    public void SetArtistPhoto(long id, string thumbPath, string? mbid, string source, string? sourceUrl)
    {
        using var con = _db.Open();
        // All three thumb fields are overwritten, so a null sourceUrl clears any previous URL.
        // COALESCE(mbid, @m) lets an existing mbid win, so @m only fills a missing one.
        con.Execute(@"UPDATE artists SET thumb_path = @t, thumb_source = @s, thumb_source_url = @u, mbid = COALESCE(mbid, @m)
WHERE id = @id;", new { t = thumbPath, s = source, u = sourceUrl, m = mbid, id });
    }

    /// <summary>Artists whose photo came from a given source (e.g. 'wikipedia'):
    /// id, name, and the page it was taken from — for the manual-curation review page.</summary>
    public List<ArtistPhotoItem> GetArtistPhotos(string source)
    {
        using var con = _db.Open();
        // The thumb_path IS NOT NULL check keeps out rows whose photo was already cleared but
        // whose source still matches.
        return con.Query<ArtistPhotoItem>(@"SELECT id Id, name Name, thumb_source_url SourceUrl
FROM artists WHERE is_present = 1 AND thumb_source = @s AND thumb_path IS NOT NULL
ORDER BY sort_name;", new { s = source }).ToList();
    }

    /// <summary>Clear an auto-fetched (Wikipedia) artist photo. Returns the removed thumb_path so the
    /// caller can also drop the cached copy.</summary>
    public string? DeleteArtistPhoto(long id)
    {
        using var con = _db.Open();
        // Only Wikipedia-sourced photos qualify. A null result covers an unknown id, another
        // source, or a NULL thumb_path, and in each of those cases the row is left unchanged.
        var path = con.QuerySingleOrDefault<string>("SELECT thumb_path FROM artists WHERE id = @id AND thumb_source = 'wikipedia';", new { id });
        if (path is null) return null;
        // Marking the source 'removed' keeps GetArtistsMissingPhoto from offering this artist for
        // a fresh fetch.
        con.Execute("UPDATE artists SET thumb_path = NULL, thumb_source = 'removed', thumb_source_url = NULL WHERE id = @id;", new { id });
        return path;
    }

    /// <summary>Clear every auto-fetched artist photo in one go (e.g. wipe a batch of
    /// wrongly-linked pages). Returns the cleared paths so the caller can drop the cache files.</summary>
    public List<string> DeleteAllArtistPhotos()
    {
        using var con = _db.Open();
        // Paths are read before the update so the caller can still delete the cache files. The
        // update then clears every Wikipedia row, including any whose thumb_path was already NULL.
        var paths = con.Query<string>("SELECT thumb_path FROM artists WHERE thumb_source = 'wikipedia' AND thumb_path IS NOT NULL;").ToList();
        con.Execute("UPDATE artists SET thumb_path = NULL, thumb_source = 'removed', thumb_source_url = NULL WHERE thumb_source = 'wikipedia';");
        return paths;
    }

    /// <summary>Back-fill a missing MBID only.</summary>
    public void SetArtistMbidIfMissing(long id, string mbid)
    {
        using var con = _db.Open();
        // Does nothing when the artist already has an mbid or the id does not exist.
        con.Execute("UPDATE artists SET mbid=@m WHERE id=@id AND mbid IS NULL;", new { m = mbid, id });
    }

    /// <summary>All present artists except Various Artists (id, name, source, url, has-photo) for the
    /// artist photos screen — which lists every artist, with or without a photo, to add/change.</summary>
    public List<ArtistPhotoManageItem> GetAllArtistsForPhotos()
    {
        using var con = _db.Open();
        // The boolean expression yields 0 or 1 in SQLite, which maps onto HasPhoto.
        return con.Query<ArtistPhotoManageItem>(@"SELECT id Id, name Name, thumb_source Source, thumb_source_url SourceUrl, (thumb_path IS NOT NULL) HasPhoto
FROM artists
WHERE is_present = 1 AND name <> 'Various Artists'
ORDER BY sort_name;").ToList();
    }

    /// <summary>Clear any artist's photo (the manual-curation Delete). Returns the thumb_path so the
    /// caller can drop the on-disk copy. (Unlike DeleteArtistPhoto this clears fanart.tv ones too.)</summary>
    public string? DeleteArtistPhotoAny(long id)
    {
        using var con = _db.Open();
        // No source filter applies, and the result is null for an unknown id or an artist without
        // a photo.
        var path = con.QuerySingleOrDefault<string>("SELECT thumb_path FROM artists WHERE id = @id;", new { id });
        // Runs even when no photo existed, so the artist is still marked 'removed' and is then
        // skipped by the missing-photo fetch.
        con.Execute("UPDATE artists SET thumb_path = NULL, thumb_source = 'removed', thumb_source_url = NULL WHERE id = @id;", new { id });
        return path;
    }

    /// <summary>Artists not yet tagged from MusicBrainz, biggest first.</summary>
    public List<ArtistTagRow> GetArtistsToTag()
    {
        using var con = _db.Open();
        // Only artists with at least one present track are returned, ordered by that present-track
        // count. Setting tags_checked_at through SetArtistTagsChecked removes an artist from this
        // list.
        return con.Query<ArtistTagRow>(@"SELECT ar.id Id, ar.name Name, ar.mbid Mbid
FROM artists ar
WHERE ar.is_present = 1 AND ar.tags_checked_at IS NULL
  AND EXISTS (SELECT 1 FROM tracks t WHERE t.artist_id = ar.id AND t.is_present = 1)
ORDER BY (SELECT COUNT(*) FROM tracks t WHERE t.artist_id = ar.id AND t.is_present = 1) DESC, ar.sort_name;").ToList();
    }

    /// <summary>Albums not yet tagged from MusicBrainz, biggest first.</summary>
    public List<AlbumTagRow> GetAlbumsToTag()
    {
        using var con = _db.Open();
        // Ranked by the album's stored track_count rather than a live count of present tracks.
        return con.Query<AlbumTagRow>(@"SELECT al.id Id, al.title Title, ar.name ArtistName, al.year Year, al.mbid Mbid
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.is_present = 1 AND al.tags_checked_at IS NULL
ORDER BY al.track_count DESC, al.id;").ToList();
    }

    /// <summary>Replace an entity's MusicBrainz tags.</summary>
    public void SaveEntityTags(string entityType, long id, IReadOnlyList<EntityTag> tags)
    {
        // The delete and all inserts share one transaction, so readers see either the old tag set
        // or the new one. If an insert throws, the transaction is disposed uncommitted.
        using var con = _db.Open(); using var tx = con.BeginTransaction();
        con.Execute("DELETE FROM enrichment_tags WHERE entity_type = @t AND entity_id = @id;", new { t = entityType, id }, tx);
        // An empty list leaves the entity with no tags. INSERT OR IGNORE drops any row that
        // conflicts with a table constraint instead of failing the whole batch.
        foreach (var t in tags)
            con.Execute(@"INSERT OR IGNORE INTO enrichment_tags(entity_type, entity_id, tag_type, tag_value, score, source)
VALUES(@t, @id, @tt, @tv, @sc, 'musicbrainz');",
                new { t = entityType, id, tt = t.Type, tv = t.Value, sc = t.Score }, tx);
        tx.Commit();
    }

    public void SetArtistTagsChecked(long id, string? mbid)
    {
        using var con = _db.Open();
        // Stamps the check time in Unix milliseconds, which removes the artist from
        // GetArtistsToTag. An existing mbid is kept.
        con.Execute("UPDATE artists SET tags_checked_at = @now, mbid = COALESCE(mbid, @m) WHERE id = @id;",
            new { now = NowMs(), m = mbid, id });
    }

    public void SetAlbumTagsChecked(long id, int? year, string? mbid)
    {
        using var con = _db.Open();
        // year and mbid are only filled when currently NULL, so MusicBrainz data never overwrites
        // values already stored.
        con.Execute("UPDATE albums SET tags_checked_at = @now, year = COALESCE(year, @y), mbid = COALESCE(mbid, @m) WHERE id = @id;",
            new { now = NowMs(), y = year, m = mbid, id });
    }

    public List<EntityTag> GetTagsFor(string entityType, long id)
    {
        using var con = _db.Open();
        // Tags come back as 'kind' first, then 'gender', then all other types. Within each bucket
        // they are ordered by score descending, then by value.
        return con.Query<EntityTag>(@"SELECT tag_type Type, tag_value Value, score Score
FROM enrichment_tags WHERE entity_type = @t AND entity_id = @id
ORDER BY CASE tag_type WHEN 'kind' THEN 0 WHEN 'gender' THEN 1 ELSE 2 END, score DESC, tag_value;", new { t = entityType, id }).ToList();
    }

    /// <summary>
    /// Unix milliseconds, the same unit used for the plays, crates and tag-check timestamps.
    /// </summary>
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ---- favourites / now-playing ----
    public void SetFavourite(string type, long id, bool value)
    {
        // Any type other than "album" updates tracks. The table name is interpolated into the SQL,
        // but it can only be one of these two literals.
        var table = type == "album" ? "albums" : "tracks";
        using var con = _db.Open();
        con.Execute($"UPDATE {table} SET is_favourite = @v WHERE id = @id;", new { v = value ? 1 : 0, id });
    }

    public IEnumerable<AlbumRow> GetFavouriteAlbums()
    {
        using var con = _db.Open();
        // Returns Dapper's result without ToList. Under Dapper's default buffering, all rows are
        // read before the connection is disposed.
        return con.Query<AlbumRow>(@"SELECT al.id Id, al.artist_id ArtistId, ar.name ArtistName, al.title Title,
       al.year Year, al.cover_path CoverPath, al.track_count TrackCount,
       al.total_duration_ms TotalDurationMs, al.is_favourite IsFavourite
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.is_present = 1 AND al.is_favourite = 1
ORDER BY ar.sort_name, al.sort_title;");
    }

    public List<TrackRow> GetFavouriteTracks()
    {
        using var con = _db.Open();
        // TrackSelect ends with a newline, so the WHERE clause can be appended directly.
        return con.Query<TrackRow>(TrackSelect + "WHERE t.is_present = 1 AND t.is_favourite = 1\nORDER BY ar.sort_name, al.sort_title, t.disc_no, t.track_no;").ToList();
    }

    // ---- persistent app state ----
    public string? GetMeta(string key)
    {
        using var con = _db.Open();
        // Null when the key has no row, or when its stored value is NULL.
        return con.QuerySingleOrDefault<string>("SELECT value FROM app_meta WHERE key = @k;", new { k = key });
    }

    public void SetMeta(string key, string? value)
    {
        using var con = _db.Open();
        // Upsert on key. Passing null stores NULL rather than deleting the row.
        con.Execute("INSERT INTO app_meta(key, value) VALUES(@k, @v) ON CONFLICT(key) DO UPDATE SET value = @v;", new { k = key, v = value });
    }

    /// <summary>Artists with no photo yet (and not intentionally removed), biggest first.</summary>
    public List<ArtistPhotoRow> GetArtistsMissingPhoto()
    {
        using var con = _db.Open();
        // COALESCE turns a NULL source into '' so artists that never had a source still pass; a
        // bare NULL <> 'removed' would evaluate to NULL and drop them.
        return con.Query<ArtistPhotoRow>(@"SELECT ar.id Id, ar.name Name, ar.mbid Mbid
FROM artists ar
WHERE ar.is_present = 1 AND ar.thumb_path IS NULL
  AND COALESCE(ar.thumb_source, '') <> 'removed'   -- a deleted photo isn't re-fetched
  AND EXISTS (SELECT 1 FROM tracks t WHERE t.artist_id = ar.id AND t.is_present = 1)
ORDER BY (SELECT COUNT(*) FROM tracks t WHERE t.artist_id = ar.id AND t.is_present = 1) DESC, ar.sort_name;").ToList();
    }

    // ---- diagnostics ----
    public object GetDiagnostics()
    {
        using var con = _db.Open();
        // Local helper that reuses the one open connection for each scalar count.
        long C(string sql) => con.ExecuteScalar<long>(sql);
        return new
        {
            artists = C("SELECT COUNT(*) FROM artists WHERE is_present=1;"),
            albums = C("SELECT COUNT(*) FROM albums WHERE is_present=1;"),
            tracks = C("SELECT COUNT(*) FROM tracks WHERE is_present=1;"),
            compilations = C("SELECT COUNT(*) FROM albums WHERE is_present=1 AND is_compilation=1;"),
            titledByTag = C("SELECT COUNT(*) FROM tracks WHERE is_present=1 AND title_source='tag';"),
            titledByInference = C("SELECT COUNT(*) FROM tracks WHERE is_present=1 AND title_source='inferred';"),
            artistedByTag = C("SELECT COUNT(*) FROM tracks WHERE is_present=1 AND track_artist_name IS NOT NULL;"),
            albumArtistFromTag = C("SELECT COUNT(*) FROM tracks WHERE is_present=1 AND tag_album_artist IS NOT NULL AND TRIM(tag_album_artist)<>'';"),
            unreadable = C("SELECT COUNT(*) FROM tracks WHERE is_present=1 AND is_unreadable=1;"),
            albumCovers = C("SELECT COUNT(*) FROM albums WHERE is_present=1 AND cover_path IS NOT NULL;"),
            artistThumbs = C("SELECT COUNT(*) FROM artists WHERE is_present=1 AND thumb_path IS NOT NULL;"),
            scanErrors = C("SELECT COUNT(*) FROM scan_errors;"),
            sampleArtists = con.Query(
                    // Real track and album counts per artist.
                    "SELECT ar.name Name,\n" +
                    "       (SELECT COUNT(*) FROM tracks t WHERE t.artist_id=ar.id AND t.is_present=1) Tracks,\n" +
                    "       (SELECT COUNT(*) FROM albums al WHERE al.artist_id=ar.id AND al.is_present=1) Albums\n" +
                    "FROM artists ar WHERE ar.is_present=1\n" +
                    "ORDER BY Tracks DESC LIMIT 20;")
                .Select(r => new { name = r.Name, tracks = r.Tracks, albums = r.Albums }).ToList(),
            recentErrors = con.Query(
                    "SELECT path Path, message Message FROM scan_errors ORDER BY id DESC LIMIT 8;")
                .Select(r => new { path = r.Path, message = r.Message }).ToList()
        };
    }

    // ---- stats ----
    public (long Artists, long Albums, long Tracks, long ArtistCksum, long AlbumCksum) GetStats()
    {
        // Like the dashboard, counts only present rows.
        using var con = _db.Open();
        long artists = con.ExecuteScalar<long>("SELECT COUNT(*) FROM artists WHERE is_present=1;");
        long albums = con.ExecuteScalar<long>("SELECT COUNT(*) FROM albums  WHERE is_present=1;");
        long tracks = con.ExecuteScalar<long>("SELECT COUNT(*) FROM tracks  WHERE is_present=1;");
        // crude change-detection checksums (sum of id * rank in sort order)
        long aChk = con.ExecuteScalar<long>("SELECT COALESCE(SUM(id * rn), 0) FROM (SELECT id, ROW_NUMBER() OVER (ORDER BY sort_name, id) rn FROM artists WHERE is_present=1);");
        // Uses the same scheme for albums ordered by sort_title. Example: present ids 5 and 3
        // ranked 1 and 2 give 5*1+3*2=11; if a retitle swaps their order, 3*1+5*2=13, so a reorder
        // changes the value even though the count does not. An empty table gives 0 through
        // COALESCE.
        long bChk = con.ExecuteScalar<long>("SELECT COALESCE(SUM(id * rn), 0) FROM (SELECT id, ROW_NUMBER() OVER (ORDER BY sort_title, id) rn FROM albums  WHERE is_present=1);");
        return (artists, albums, tracks, aChk, bChk);
    }

    // ---- AutoDJ: last-played history + crates ----

    /// <summary>Record that a track was actually played (one row per play; history = the most recent
    /// play per distinct track).</summary>
    public void RecordPlay(long trackId)
    {
        using var con = _db.Open();
        // Each call adds a new row, so repeated plays accumulate; GetPlayHistory reduces them to
        // one per track.
        con.Execute("INSERT INTO plays(track_id, played_at) VALUES(@t, @now);",
            new { t = trackId, now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    }

    /// <summary>The most recently played distinct tracks, newest first, as full rows.</summary>
    public List<TrackRow> GetPlayHistory(int limit)
    {
        using var con = _db.Open();
        // The grouped subquery keeps each track's latest play time. The present filter runs before
        // LIMIT, so vanished tracks do not use up slots.
        return con.Query<TrackRow>(TrackSelect +
        @"JOIN (SELECT track_id, MAX(played_at) last_at FROM plays GROUP BY track_id) h ON h.track_id = t.id
WHERE t.is_present = 1
ORDER BY h.last_at DESC
LIMIT @limit;", new { limit }).ToList();
    }

    /// <summary>Create a new crate holding <paramref name="trackIds"/> in the given order (the order
    /// IS the playback order). Returns the crate id.</summary>
    public long CreateCrate(string name, IEnumerable<long> trackIds)
    {
        // Creates the crate and its track rows in one transaction, so a failure leaves no
        // half-built crate.
        using var con = _db.Open();
        using var tx = con.BeginTransaction();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        con.Execute("INSERT INTO crates(name, created_at, updated_at) VALUES(@n,@t,@t);", new { n = name, t = now }, tx);
        // last_insert_rowid is per connection, so it returns this crate's id because it runs on
        // the same connection right after the insert.
        var id = con.ExecuteScalar<long>("SELECT last_insert_rowid();", transaction: tx);
        // Positions are 0-based and follow the enumeration order. An empty sequence creates an
        // empty crate.
        int pos = 0;
        foreach (var trackId in trackIds)
            con.Execute("INSERT INTO crate_tracks(crate_id, track_id, position) VALUES(@c,@t,@pos);", new { c = id, t = trackId, pos = pos++ }, tx);
        tx.Commit();
        return id;
    }

    /// <summary>All crates with their track counts and the album id to use as cover art: the album of
    /// the crate's explicit cover track if set, else of its first track.</summary>
    public List<CrateRow> GetCrates()
    {
        using var con = _db.Open();
        // If cover_track_id is NULL or names a missing track, the cover falls back to the album of
        // the lowest-position track. An empty crate gives NULL. updated_at DESC lists recently
        // edited crates first.
        return con.Query<CrateRow>(@"SELECT cr.id Id, cr.name Name, cr.updated_at UpdatedAt, cr.cover_track_id CoverTrackId,
       (SELECT COUNT(*) FROM crate_tracks ct WHERE ct.crate_id = cr.id) TrackCount,
       COALESCE(
         (SELECT t.album_id FROM tracks t WHERE t.id = cr.cover_track_id),
         (SELECT t.album_id FROM crate_tracks ct JOIN tracks t ON t.id = ct.track_id
          WHERE ct.crate_id = cr.id ORDER BY ct.position LIMIT 1)
       ) CoverAlbumId
FROM crates cr ORDER BY cr.updated_at DESC;").ToList();
    }

    /// <summary>A crate's metadata plus its tracks in stored order (missing files are skipped).</summary>
    public (CrateRow? Crate, List<TrackRow> Tracks) GetCrate(long id)
    {
        using var con = _db.Open();
        // TrackCount counts every crate row, including tracks no longer present, so it can exceed
        // the number of tracks returned below.
        var c = con.QuerySingleOrDefault<CrateRow>(@"SELECT id Id, name Name, updated_at UpdatedAt, cover_track_id CoverTrackId,
       (SELECT COUNT(*) FROM crate_tracks ct WHERE ct.crate_id = crates.id) TrackCount
FROM crates WHERE id = @id;", new { id });
        // An unknown id returns a null crate and an empty list instead of throwing.
        if (c is null) return (null, new List<TrackRow>());
        var tracks = con.Query<TrackRow>(TrackSelect + @"JOIN crate_tracks ct ON ct.track_id = t.id
WHERE ct.crate_id = @id AND t.is_present = 1
ORDER BY ct.position;", new { id }).ToList();
        return (c, tracks);
    }

    /// <summary>The live track ids of a crate in stored order — what the player queues when a crate
    /// is opened directly.</summary>
    public List<long> GetCrateTrackIds(long id)
    {
        using var con = _db.Open();
        // There is no crate existence check, so an unknown crate yields an empty list.
        return con.Query<long>(
        @"SELECT ct.track_id FROM crate_tracks ct JOIN tracks t ON t.id = ct.track_id
WHERE ct.crate_id = @id AND t.is_present = 1 ORDER BY ct.position;", new { id }).ToList();
    }

    /// <summary>Save a crate's tracks in the given order, set its name, and optionally its cover track.</summary>
    public bool UpdateCrate(long id, string name, IReadOnlyList<long> trackIds, long? coverTrackId)
    {
        using var con = _db.Open();
        using var tx = con.BeginTransaction();
        // The existence check runs inside the transaction, and a missing crate rolls back and
        // returns false before anything is written.
        if (con.ExecuteScalar<long>("SELECT COUNT(*) FROM crates WHERE id = @id;", new { id }, tx) == 0) { tx.Rollback(); return false; }
        // A cover is kept only if it appears in the new track list, e.g. cover 7 with tracks [3,
        // 5] becomes NULL. Passing null also clears an existing cover.
        var cover = coverTrackId is long c && trackIds.Contains(c) ? c : (long?)null;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        con.Execute("UPDATE crates SET name = @n, cover_track_id = @cv, updated_at = @t WHERE id = @id;", new { id, n = name, cv = cover, t = now }, tx);
        // The whole track list is replaced and renumbered from 0, so callers must send the full,
        // final order.
        con.Execute("DELETE FROM crate_tracks WHERE crate_id = @id;", new { id }, tx);
        int pos = 0;
        foreach (var trackId in trackIds)
            con.Execute("INSERT INTO crate_tracks(crate_id, track_id, position) VALUES(@c,@t,@pos);", new { c = id, t = trackId, pos = pos++ }, tx);
        tx.Commit();
        return true;
    }

    /// <summary>Append one track to an existing crate. Returns false when the crate doesn't exist,
    /// or the track is already in the crate.</summary>
    public bool AddTrackToCrate(long crateId, long trackId)
    {
        using var con = _db.Open();
        using var tx = con.BeginTransaction();
        if (con.ExecuteScalar<long>("SELECT COUNT(*) FROM crates WHERE id = @id;", new { id = crateId }, tx) == 0) { tx.Rollback(); return false; }
        if (con.ExecuteScalar<long>("SELECT COUNT(*) FROM crate_tracks WHERE crate_id = @c AND track_id = @t;",
                new { c = crateId, t = trackId }, tx) > 0) { tx.Rollback(); return false; }
        // MAX returns NULL on an empty crate, mapped here to -1, so the first appended track gets
        // position 0. Positions 0 to 4 give 5.
        long next = con.ExecuteScalar<long?>("SELECT MAX(position) FROM crate_tracks WHERE crate_id = @c;", new { c = crateId }, tx) ?? -1L;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        con.Execute("INSERT INTO crate_tracks(crate_id, track_id, position) VALUES(@c,@t,@pos);", new { c = crateId, t = trackId, pos = next + 1 }, tx);
        // Bumping updated_at moves this crate to the top of GetCrates.
        con.Execute("UPDATE crates SET updated_at = @now WHERE id = @c;", new { now, c = crateId }, tx);
        tx.Commit();
        return true;
    }

    public void DeleteCrate(long id)
    {
        using var con = _db.Open();
        using var tx = con.BeginTransaction();
        // Track rows are deleted before the crate row within one transaction. An unknown id simply
        // deletes nothing.
        con.Execute("DELETE FROM crate_tracks WHERE crate_id = @id;", new { id }, tx);
        con.Execute("DELETE FROM crates WHERE id = @id;", new { id }, tx);
        tx.Commit();
    }

    /// <summary>Clone a crate — its track order and its cover track — under a free
    /// "{name}_{n}" name. Returns the new crate's id and name, or null when the source doesn't exist.</summary>
    public (long Id, string Name)? DuplicateCrate(long id)
    {
        using var con = _db.Open();
        using var tx = con.BeginTransaction();
        // ExecuteScalar returns null when no crate has this id, which ends the copy early.
        var name = con.ExecuteScalar<string?>("SELECT name FROM crates WHERE id = @id;", new { id }, tx);
        if (name is null) { tx.Rollback(); return null; }
        var coverId = con.ExecuteScalar<long?>("SELECT cover_track_id FROM crates WHERE id = @id;", new { id }, tx);
        // All crate names are loaded to find a free suffix. "Mix" with "Mix_1" taken becomes
        // "Mix_2", and copying "Mix_1" itself gives "Mix_1_1".
        var existing = con.Query<string>("SELECT name FROM crates;", transaction: tx).ToHashSet();
        int i = 1;
        string newName;
        do { newName = name + "_" + (i++); } while (existing.Contains(newName));

        con.Execute("INSERT INTO crates(name, cover_track_id, created_at, updated_at) VALUES(@n,@cv,@t,@t);",
            new { n = newName, cv = coverId, t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, tx);
        long newId = con.ExecuteScalar<long>("SELECT last_insert_rowid();", transaction: tx);
        // INSERT…SELECT copies track ids and positions unchanged, so the clone plays in the same
        // order as the source.
        con.Execute("INSERT INTO crate_tracks(crate_id, track_id, position) SELECT @newId, track_id, position FROM crate_tracks WHERE crate_id = @id;", new { newId, id }, tx);
        tx.Commit();
        return (newId, newName);
    }

    // ---- AutoDJ ----
    /// <summary>Pick up to <paramref name="size"/> (10-50) random distinct tracks matching all chosen
    /// filters (AND), save/overwrite a crate named "AutoDJ", and return its id and the track count.
    /// The word is an explicitly typed word, else the seed title's most meaningful word.</summary>
    public (long Id, int Filled) BuildAutoDjCrate(AutoDjRequest r)
    {
        // GetTrack runs on its own connection before this one opens. The seed is null when no id
        // is given or the id is unknown, and every seed-based filter is then skipped.
        var seed = r.SeedTrackId is long s ? GetTrack(s) : null;
        using var con = _db.Open();
        var where = new List<string> { "t.is_present = 1" };
        // WHERE fragments and their parameters are collected together and later joined with AND,
        // so every chosen filter must match.
        var p = new Dapper.DynamicParameters();
        if (seed != null) { where.Add("t.id <> @seedId"); p.Add("seedId", seed.Id); }
        if (r.StickGenre && seed != null)
        {
            // Collects genre tags from both the seed's album and its artist. If there are none,
            // the genre filter is silently left out instead of matching nothing.
            var gs = con.Query<string>("SELECT DISTINCT tag_value FROM enrichment_tags WHERE tag_type='genre' AND ((entity_type='album' AND entity_id=@al) OR (entity_type='artist' AND entity_id=@ar));",
                new { al = seed.AlbumId, ar = seed.ArtistId }).ToList();
            if (gs.Count > 0)
            {
                // Dapper expands the list for each IN @genres. A candidate passes when either its
                // album or its artist carries one of these genres.
                p.Add("genres", gs);
                where.Add("(EXISTS (SELECT 1 FROM enrichment_tags g WHERE g.tag_type='genre' AND g.entity_type='album'  AND g.entity_id=t.album_id  AND g.tag_value IN @genres) OR EXISTS (SELECT 1 FROM enrichment_tags g WHERE g.tag_type='genre' AND g.entity_type='artist' AND g.entity_id=t.artist_id AND g.tag_value IN @genres))");
            }
        }
        if (r.PickWord)
        {
            // A typed word wins and is trimmed; otherwise the seed title is mined. With no seed,
            // the extracted word is "" and fails the length check, so no title filter applies.
            // Example: "  rain " becomes the LIKE pattern "%rain%".
            string w = !string.IsNullOrWhiteSpace(r.Word) ? r.Word.Trim() : ExtractMeaningfulWord(seed?.Title);
            if (w.Length >= 2) { p.Add("word", "%" + w + "%"); where.Add("t.title LIKE @word"); }
        }
        if (r.StickArtist && seed != null) { p.Add("artistId", seed.ArtistId); where.Add("t.artist_id = @artistId"); }
        // A negative window is treated as 0. Seed year 1994 with window 2 matches 1992–1996, and a
        // seed without a year adds no year filter.
        if (r.StickYear && seed?.Year is int year) { int w = Math.Max(0, r.YearWindow); p.Add("ymin", year - w); p.Add("ymax", year + w); where.Add("al.year BETWEEN @ymin AND @ymax"); }
        // Zero or negative bounds are ignored, and seconds become milliseconds, e.g. 120 becomes
        // 120000.
        if (r.LengthMinSec is int lmin) { if (lmin>0) { p.Add("dmin", lmin*1000L); where.Add("t.duration_ms >= @dmin"); } }
        if (r.LengthMaxSec is int lmax) { if (lmax>0) { p.Add("dmax", lmax*1000L); where.Add("t.duration_ms <= @dmax"); } }
        // XOR applies the filter only when exactly one of the two options is set; setting both or
        // neither adds no artist-kind restriction.
        if (r.Group ^ r.Solo)
        {
            p.Add("kind", r.Group ? "Group" : "Solo");
            where.Add("EXISTS (SELECT 1 FROM enrichment_tags k WHERE k.tag_type='kind' AND k.entity_type='artist' AND k.entity_id=t.artist_id AND k.tag_value=@kind)");
        }
        if (r.Male ^ r.Female)
        {
            // 'Mixed' artists match either choice.
            p.Add("genders", r.Male ? new[] { "Male", "Mixed" } : new[] { "Female", "Mixed" });
            where.Add("EXISTS (SELECT 1 FROM enrichment_tags ge WHERE ge.tag_type='gender' AND ge.entity_type='artist' AND ge.entity_id=t.artist_id AND ge.tag_value IN @genders)");
        }
        // The request size is forced into 10–50, e.g. 5 becomes 10 and 80 becomes 50.
        p.Add("size", Math.Clamp(r.Size, 10, 50));
        // ORDER BY RANDOM() with LIMIT returns a random selection in which each matching track
        // appears at most once.
        var sql = "SELECT t.id FROM tracks t JOIN albums al ON al.id = t.album_id WHERE " + string.Join(" AND ", where) + " ORDER BY RANDOM() LIMIT @size;";
        var ids = con.Query<long>(sql, p).ToList();
        // Overwrite the existing AutoDJ crate rather than piling up a new one each time: reuse it if
        // one is already there, otherwise create it once.
        var existing = con.ExecuteScalar<long?>("SELECT id FROM crates WHERE name = 'AutoDJ' ORDER BY id LIMIT 1;");
        // With no matches, the existing crate is left as it was. The caller gets its id, or 0 when
        // none exists, together with 0.
        if (ids.Count == 0) return (existing ?? 0, 0);
        // UpdateCrate opens its own connection and transaction. Passing null as the cover clears
        // any cover previously set on the AutoDJ crate.
        if (existing is long ex) { UpdateCrate(ex, "AutoDJ", ids, null); return (ex, ids.Count); }
        return (CreateCrate("AutoDJ", ids), ids.Count);
    }

    // words too common to narrow a search meaningfully
    private static readonly HashSet<string> AutoDjStop = new(StringComparer.OrdinalIgnoreCase)
    { "the","a","an","and","or","of","in","on","at","is","are","be","by","to","for","with","my","me","you","your","it","this","that","from","as","feat","ft","remix","version","edit","live","mix" };

    /// <summary>A distinctive keyword from a track title: its longest meaningful lowercase alphanumeric
    /// word, skipping stop-words, so the generated playlist stays on the same theme/topic.</summary>
    public static string ExtractMeaningfulWord(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Lowercases the title and splits on anything outside a–z and 0–9, so accented letters act
        // as separators. It keeps words of three or more characters that are not stop-words, and
        // picks the longest, with the first one kept on a tie. Example: "The Rain Song (Live
        // Version)" leaves rain and song, so "rain" is returned.
        return System.Text.RegularExpressions.Regex.Split(title.ToLowerInvariant(), @"[^a-z0-9]+")
            .Where(w => w.Length >= 3 && !AutoDjStop.Contains(w))
            .OrderByDescending(w => w.Length)
            .FirstOrDefault() ?? "";
    }

    // ---- dashboard (at-a-glance) ----
    public object GetDashboard()
    {
        using var con = _db.Open();
        // Local count and list helpers that reuse this one connection for every dashboard query.
        long C(string sql) => con.ExecuteScalar<long>(sql);
        List<NameCount> NC(string sql) => con.Query<NameCount>(sql).ToList();

        // Headline counts (artists/albums/tracks/Duration/albums-size/favourites/compilations/broken/errors/missing-art).
        var artists = C("SELECT COUNT(*) FROM artists WHERE is_present=1;");
        var albums = C("SELECT COUNT(*) FROM albums  WHERE is_present=1;");
        var tracks = C("SELECT COUNT(*) FROM tracks  WHERE is_present=1;");
        var durationMs = C("SELECT COALESCE(SUM(duration_ms),0) FROM tracks WHERE is_present=1;");
        var sizeBytes = C("SELECT COALESCE(SUM(size_bytes),0)  FROM tracks WHERE is_present=1;");
        var favTracks = C("SELECT COUNT(*) FROM tracks WHERE is_present=1 AND is_favourite=1;");
        var favAlbums = C("SELECT COUNT(*) FROM albums WHERE is_present=1 AND is_favourite=1;");
        var compilations = C("SELECT COUNT(*) FROM albums WHERE is_present=1 AND is_compilation=1;");
        var unreadable = C("SELECT COUNT(*) FROM tracks WHERE is_unreadable=1 AND is_present=1;");
        var scanErrors = C("SELECT COUNT(*) FROM scan_errors;");
        // An album counts as missing art only if it has neither a cover file nor embedded art. The
        // next count covers tracks with no embedded art of their own on albums that lack a cover
        // file.
        var missingArt = C("SELECT COUNT(*) FROM albums WHERE is_present=1 AND cover_path IS NULL AND has_embedded_art=0;");
        var missingArtTracks = C(@"
            SELECT COUNT(*) FROM tracks t JOIN albums al ON al.id = t.album_id
            WHERE t.is_present=1 AND al.cover_path IS NULL AND t.has_embedded_art=0;");

        // Top MusicBrainz genres by total track count across present albums.
        var genres = NC(@"
            SELECT et.tag_value Name, COUNT(DISTINCT al.id) Albums, COALESCE(SUM(al.track_count),0) Tracks
            FROM enrichment_tags et JOIN albums al ON et.entity_id = al.id
            WHERE et.entity_type='album' AND et.tag_type='genre' AND al.is_present=1
            GROUP BY et.tag_value ORDER BY Tracks DESC, Albums DESC LIMIT 12;");

        // Top artists by albums and by tracks across present artists and albums.
        var topByAlbums = NC(@"
            SELECT ar.name Name, COUNT(DISTINCT al.id) Albums, COALESCE(SUM(al.track_count),0) Tracks
            FROM artists ar JOIN albums al ON al.artist_id = ar.id
            WHERE ar.is_present=1 AND al.is_present=1
            GROUP BY ar.id ORDER BY Albums DESC, Tracks DESC LIMIT 11;");
        var topByTracks = NC(@"
            SELECT ar.name Name, COUNT(DISTINCT al.id) Albums, COALESCE(SUM(al.track_count),0) Tracks
            FROM artists ar JOIN albums al ON al.artist_id = ar.id
            WHERE ar.is_present=1 AND al.is_present=1
            GROUP BY ar.id ORDER BY Tracks DESC, Albums DESC LIMIT 11;");

        // Audio format/quality mix and decade distribution (years outside 1860-2100 are noise).
        var formats = con.Query<CodecCount>(@"
            SELECT COALESCE(codec,'?') Codec, COUNT(*) Count
            FROM tracks WHERE is_present=1 GROUP BY codec ORDER BY Count DESC;").ToList();
        // Either condition is enough, e.g. a 16-bit file at 96 kHz counts.
        var hiRes = C(@"SELECT COUNT(*) FROM tracks WHERE is_present=1 AND (bit_depth>=24 OR sample_rate>48000);");
        // The codec is matched exactly against this list of names, so it relies on the codec
        // strings stored by the scanner.
        var lossless = C(@"SELECT COUNT(*) FROM tracks WHERE is_present=1 AND codec IN ('FLAC','WAV','AIFF','AIF','APE','WV','ALAC');");
        var yearMin = con.ExecuteScalar<int?>(@"SELECT MIN(year) FROM albums WHERE is_present=1 AND year BETWEEN 1860 AND 2100;");
        var yearMax = con.ExecuteScalar<int?>(@"SELECT MAX(year) FROM albums WHERE is_present=1 AND year BETWEEN 1860 AND 2100;");
        // Integer division buckets years into decades, e.g. 1987/10*10 gives 1980.
        var decades = con.Query<DecadeCount>(@"
            SELECT (year/10*10) Decade, COUNT(*) Albums
            FROM albums WHERE is_present=1 AND year BETWEEN 1860 AND 2100 GROUP BY Decade ORDER BY Decade;").ToList();

        // Metadata enrichment coverage — how well the library is described/connected.
        var withArt = C(@"SELECT COUNT(*) FROM albums  WHERE is_present=1 AND (cover_path IS NOT NULL OR has_embedded_art=1);");
        var albumsTagged = C(@"SELECT COUNT(*) FROM albums  WHERE is_present=1 AND tags_checked_at IS NOT NULL;");
        var artistsWithArt = C(@"SELECT COUNT(*) FROM artists WHERE is_present=1 AND thumb_path IS NOT NULL;");
        var artistsTagged = C(@"SELECT COUNT(*) FROM artists WHERE is_present=1 AND tags_checked_at IS NOT NULL;");

        // "Live data" freshness — the newest of each recurring background pass, as ms (null => never ran).
        var lastScan = ParseIsoMs(con.ExecuteScalar<string?>("SELECT MAX(last_scan_utc) FROM roots;"));
        // MAX over the UNION ALL skips NULL branches, so either table alone can supply the latest
        // time.
        var lastTagging = con.ExecuteScalar<long?>(
            "SELECT MAX(m) FROM (SELECT MAX(tags_checked_at) m FROM albums WHERE is_present=1 UNION ALL SELECT MAX(tags_checked_at) FROM artists WHERE is_present=1);");
        // A missing or non-numeric meta value becomes null.
        var lastArtwork = long.TryParse(GetMeta(MetaKeys.ArtworkEnrichedAt), out var la) ? (long?)la : null;

        return new
        {
            counts = new { artists, albums, tracks },
            durationMs,
            sizeBytes,
            avgTracksPerAlbum = albums > 0 ? Math.Round((double)tracks / albums, 1) : 0,
            favTracks, favAlbums, compilations, unreadable, scanErrors, missingArt, missingArtTracks,
            topGenres = genres.Select(g => new { name = g.Name, albums = g.Albums, tracks = g.Tracks }),
            topByAlbums = topByAlbums.Select(g => new { name = g.Name, albums = g.Albums, tracks = g.Tracks }),
            topByTracks = topByTracks.Select(g => new { name = g.Name, albums = g.Albums, tracks = g.Tracks }),
            formats = formats.Select(f => new { codec = f.Codec, count = f.Count }),
            hiRes,
            lossless,
            yearMin,
            yearMax,
            decades = decades.Select(d => new { decade = d.Decade, albums = d.Albums }),
            enrichment = new { albumsWithArt = withArt, albumsTagged, artistsWithArt, artistsTagged },
            lastUpdated = new { scan = lastScan, tagging = lastTagging, artwork = lastArtwork },
        };
    }

    /// <summary>
    /// RoundtripKind preserves a trailing Z or offset. A null or unparsable string yields null
    /// instead of throwing.
    /// </summary>
    private static long? ParseIsoMs(string? iso) =>
        DateTimeOffset.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToUnixTimeMilliseconds() : (long?)null;

    public IEnumerable<AlbumRow> GetAlbums(int offset, int limit)
    {
        using var con = _db.Open();
        // Offset-based paging ordered by album title, then artist, so page boundaries stay stable
        // while the data is unchanged.
        return con.Query<AlbumRow>(@"SELECT al.id Id, al.artist_id ArtistId, ar.name ArtistName, al.title Title,
       al.year Year, al.cover_path CoverPath, al.track_count TrackCount,
       al.total_duration_ms TotalDurationMs, al.is_favourite IsFavourite
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.is_present = 1
ORDER BY al.sort_title, ar.sort_name
LIMIT @limit OFFSET @offset;", new { limit, offset });
    }

    /// <summary>
    /// No is_present filter, so an album whose files are gone can still be fetched by id.
    /// </summary>
    public AlbumRow? GetAlbum(long id)
    {
        using var con = _db.Open();
        return con.QuerySingleOrDefault<AlbumRow>(@"SELECT al.id Id, al.artist_id ArtistId, ar.name ArtistName, al.title Title,
       al.year Year, al.cover_path CoverPath, al.track_count TrackCount,
       al.total_duration_ms TotalDurationMs, al.is_favourite IsFavourite
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.id = @id;", new { id });
    }

    public IEnumerable<ArtistRow> GetArtists(int offset, int limit)
    {
        using var con = _db.Open();
        // The album and track counts include only present rows, through correlated subqueries.
        return con.Query<ArtistRow>(@"SELECT ar.id Id, ar.name Name, ar.sort_name SortName,
       ar.thumb_path ThumbPath, ar.backdrop_path BackdropPath, ar.logo_path LogoPath,
       (SELECT COUNT(*) FROM albums al WHERE al.artist_id = ar.id AND al.is_present=1) AlbumCount,
       (SELECT COUNT(*) FROM tracks  t  WHERE t.artist_id  = ar.id AND t.is_present=1)  TrackCount
FROM artists ar
WHERE ar.is_present = 1
ORDER BY ar.sort_name
LIMIT @limit OFFSET @offset;", new { limit, offset });
    }

    public ArtistRow? GetArtist(long id)
    {
        using var con = _db.Open();
        return con.QuerySingleOrDefault<ArtistRow>(@"SELECT ar.id Id, ar.name Name, ar.sort_name SortName,
       ar.thumb_path ThumbPath, ar.backdrop_path BackdropPath, ar.logo_path LogoPath,
       (SELECT COUNT(*) FROM albums al WHERE al.artist_id = ar.id AND al.is_present=1) AlbumCount,
       (SELECT COUNT(*) FROM tracks  t  WHERE t.artist_id  = ar.id AND t.is_present=1)  TrackCount
FROM artists ar WHERE ar.id = @id;", new { id });
    }

    public IEnumerable<AlbumRow> GetAlbumsByArtist(long artistId)
    {
        using var con = _db.Open();
        // In SQLite's ascending order, albums with a NULL year come first.
        return con.Query<AlbumRow>(@"SELECT al.id Id, al.artist_id ArtistId, ar.name ArtistName, al.title Title,
       al.year Year, al.cover_path CoverPath, al.track_count TrackCount,
       al.total_duration_ms TotalDurationMs, al.is_favourite IsFavourite
FROM albums al JOIN artists ar ON ar.id = al.artist_id
WHERE al.artist_id = @artistId AND al.is_present = 1
ORDER BY al.year, al.sort_title;", new { artistId });
    }

    /// <summary>Fields selected for every track row (kept in one place so all queries stay identical).</summary>
    private const string TrackSelect = @"SELECT t.id Id, t.album_id AlbumId, t.artist_id ArtistId, t.title Title,
       t.track_artist_name TrackArtistName, t.track_no TrackNo, t.disc_no DiscNo,
       t.duration_ms DurationMs, t.codec Codec, t.sample_rate SampleRate,
       t.bit_depth BitDepth, t.channels Channels, t.bitrate Bitrate,
       t.is_unreadable IsUnreadable, t.is_favourite IsFavourite,
       al.title AlbumTitle, al.year Year, (al.cover_path IS NOT NULL) HasCover,
       ar.name ArtistName,
       (SELECT COUNT(DISTINCT ct.crate_id) FROM crate_tracks ct WHERE ct.track_id = t.id) CrateCount
FROM tracks t
JOIN albums  al ON al.id = t.album_id
JOIN artists ar ON ar.id = t.artist_id
";

    /// <summary>
    /// Within each disc, tracks are ordered by number, with sort_title breaking ties.
    /// </summary>
    public List<TrackRow> GetTracksByAlbum(long albumId)
    {
        using var con = _db.Open();
        return con.Query<TrackRow>(TrackSelect + @"WHERE t.is_present = 1 AND t.album_id = @albumId
ORDER BY t.disc_no, t.track_no, t.sort_title;", new { albumId }).ToList();
    }

    public List<TrackRow> GetTracksByArtist(long artistId)
    {
        using var con = _db.Open();
        return con.Query<TrackRow>(TrackSelect + @"WHERE t.is_present = 1 AND t.artist_id = @artistId
ORDER BY al.year, al.sort_title, t.disc_no, t.track_no;", new { artistId }).ToList();
    }

    /// <summary>
    /// No is_present filter, so a track whose file is gone still resolves, for example as an AutoDJ
    /// seed.
    /// </summary>
    public TrackRow? GetTrack(long id)
    {
        using var con = _db.Open();
        return con.QuerySingleOrDefault<TrackRow>(TrackSelect + "WHERE t.id = @id;", new { id });
    }

    /// <summary>Resolve a set of library track ids to rows, in the given order.</summary>
    public List<TrackRow> GetTracksByIds(IReadOnlyCollection<long> ids)
    {
        // Returns early on empty input so no query with an empty IN list is run.
        if (ids.Count == 0) return new();
        using var con = _db.Open();
        var byId = con.Query<TrackRow>(TrackSelect + "WHERE t.id IN @ids;", new { ids }).ToDictionary(r => r.Id);
        // Restores the caller's order and drops ids with no matching row. An id listed twice
        // appears twice in the result.
        return ids.Where(byId.ContainsKey).Select(i => byId[i]).ToList();
    }

    public string? GetTrackPath(long id)
    {
        using var con = _db.Open();
        // Null when no track has this id.
        return con.ExecuteScalar<string>("SELECT path FROM tracks WHERE id = @id;", new { id });
    }

    public string? GetAlbumCoverPath(long id)
    {
        using var con = _db.Open();
        return con.ExecuteScalar<string>("SELECT cover_path FROM albums WHERE id = @id;", new { id });
    }

    /// <summary>A track on an album to pull embedded cover art from (on demand, when no file cover exists).</summary>
    public string? GetAlbumArtSourceTrackPath(long id)
    {
        using var con = _db.Open();
        // Uses the same first-track rule as GetAlbumsMissingCover: first by disc, then track
        // number, then id.
        return con.ExecuteScalar<string>("SELECT path FROM tracks WHERE album_id = @id AND is_present = 1 ORDER BY disc_no, track_no, id LIMIT 1;", new { id });
    }

    /// <summary>An artist's representative album (one that already has cover art preferred) whose
    /// album-level artwork is used for this artist's art.</summary>
    public long? GetArtistRepresentativeAlbumId(long id)
    {
        using var con = _db.Open();
        // (cover_path IS NULL) is 0 for albums with a cover, so those sort first, then by lowest
        // id. The result is null when the artist has no present albums.
        return con.ExecuteScalar<long?>("SELECT id FROM albums WHERE artist_id = @id AND is_present = 1 ORDER BY (cover_path IS NULL), id LIMIT 1;", new { id });
    }

    public string? GetArtistAssetPath(long id, string type)
    {
        // Any type other than "backdrop" or "logo" falls back to thumb_path. The column name is
        // interpolated into the SQL, but it can only be one of these three literals.
        var col = type switch { "backdrop" => "backdrop_path", "logo" => "logo_path", _ => "thumb_path" };
        using var con = _db.Open();
        return con.ExecuteScalar<string>($"SELECT {col} FROM artists WHERE id = @id;", new { id });
    }
}
