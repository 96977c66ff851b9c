using Microsoft.Data.Sqlite;

namespace Cylevio.Server.Data;

/// <summary>SQLite is the source of truth for browsing. A rescan upserts new facts and marks
/// the rest "not seen" — it never deletes rows that are merely absent (an unplugged drive or
/// network share must not torch the library). Nothing is removed by scanning.</summary>
public sealed class Database
{
    /// <summary>
    /// Init stamps this value on any database below it. A bump needs a new migration block.
    /// </summary>
    const int SchemaVersion = 8; // 2: +tracks.tag_album_artist, +albums.artist_folder
                                 // 3: +artists.tags_checked_at, +albums.tags_checked_at (enrichment)
                                 // 5: +artists.thumb_source, +artists.thumb_source_url (Wikipedia photo provenance)
                                 // 6: +tracks.is_favourite, +albums.is_favourite (favorited tracks/albums)
                                 // 7: +tracks.has_embedded_art, +albums.has_embedded_art (has artwork, no folder.jpg)
                                 // 8: crates (playlists) — renamed tables migrate by INSERT…SELECT:
                                 //    playlists→crates, playlist_tracks→crate_tracks

    readonly string _connectionString;

    public Database(string dbPath)
    {
        Path = dbPath;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
    }

    public string Path { get; }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        Exec(c, "PRAGMA busy_timeout=8000; PRAGMA foreign_keys=ON;");
        return c;
    }

    public void Init()
    {
        using var c = Open();
        // WAL mode is stored in the database file, so setting it once at startup carries over to
        // later connections.
        Exec(c, "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        // The schema runs before the upgrade steps. On an old catalogue this creates any new
        // tables, such as crates, so the copies below have a target. It also creates a fresh
        // catalogue complete, with every column already present.
        Exec(c, Schema);
        // Migrate existing libraries forward (additive columns on older installs).
        var current = GetUserVersion(c);
        // A user_version of 0 means a database that was never stamped, which is the fresh one just
        // built from the schema. Every block is gated on current > 0 so no ALTER runs against
        // tables that already have the columns.
        if (current > 0 && current < 2)
        {
            // Each step goes through TryExec, so a column that already exists raises an error that
            // is swallowed. Rerunning an interrupted upgrade therefore does not stop at the first
            // duplicate.
            TryExec(c, "ALTER TABLE tracks ADD COLUMN tag_album_artist TEXT;");
            TryExec(c, "ALTER TABLE albums ADD COLUMN artist_folder TEXT;");
        }
        if (current > 0 && current < 3)
        {
            TryExec(c, "ALTER TABLE artists ADD COLUMN tags_checked_at INTEGER;");
            TryExec(c, "ALTER TABLE albums  ADD COLUMN tags_checked_at INTEGER;");
        }
        if (current > 0 && current < 5)
        {
            TryExec(c, "ALTER TABLE artists ADD COLUMN thumb_source TEXT;");
            TryExec(c, "ALTER TABLE artists ADD COLUMN thumb_source_url TEXT;");
        }
        if (current > 0 && current < 6) // favourites (existing DBs; fresh DBs get them from the schema)
        {
            TryExec(c, "ALTER TABLE tracks ADD COLUMN is_favourite INTEGER NOT NULL DEFAULT 0;");
            TryExec(c, "ALTER TABLE albums ADD COLUMN is_favourite INTEGER NOT NULL DEFAULT 0;");
        }
        if (current > 0 && current < 7) // has-artwork (existing DBs; fresh DBs get them from the schema)
        {
            TryExec(c, "ALTER TABLE tracks ADD COLUMN has_embedded_art INTEGER NOT NULL DEFAULT 0;");
            TryExec(c, "ALTER TABLE albums ADD COLUMN has_embedded_art INTEGER NOT NULL DEFAULT 0;");
        }
        // The crates table already exists from the schema. Rows are copied with their ids so
        // crate_tracks.crate_id still points at the right crate. Copying and dropping are one
        // transaction, so the old tables are only removed once their rows have been copied.
        if (current > 0 && current < 8) // crates — migrate before stamping the new version
        {
            // cover_track_id is not copied, so migrated crates start with no pinned cover and use
            // the first track's album.
            try
            {
                Exec(c, "BEGIN;");
                Exec(c, "INSERT INTO crates(id,name,created_at,updated_at) SELECT id,name,created_at,updated_at FROM playlists;");
                Exec(c, "INSERT INTO crate_tracks(crate_id,track_id,position) SELECT playlist_id,track_id,position FROM playlist_tracks;");
                TryExec(c, "DROP TABLE IF EXISTS playlist_tracks;");
                TryExec(c, "DROP TABLE IF EXISTS playlists;");
                Exec(c, "COMMIT;");
            }
            // A copy that fails keeps the old tables and the old version, so the next start tries
            // again and no playlist is lost.
            catch (SqliteException) { Exec(c, "ROLLBACK;"); return; }
        }
        // A fresh database goes from 0 to 8 here, and an upgraded one is stamped only after its
        // steps ran and its playlists moved. A database already at 8 or higher is left unstamped.
        if (current < SchemaVersion) SetUserVersion(c, SchemaVersion);
    }

    public void SeedRoots(IEnumerable<string> roots)
    {
        using var c = Open();
        // All roots go in one transaction, so a failure partway through leaves none of this batch
        // registered.
        using var tx = c.BeginTransaction();
        foreach (var r in roots)
        {
            // Blank or whitespace-only entries are skipped rather than stored as a root with an
            // empty path.
            if (string.IsNullOrWhiteSpace(r)) continue;
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // path is UNIQUE, so seeding again on every start keeps the existing row with its id
            // and display_name. The display_name of a known root is never updated here.
            cmd.CommandText = "INSERT OR IGNORE INTO roots(path, display_name) VALUES(@p, @d);";
            cmd.Parameters.AddWithValue("@p", r);
            // Trailing separators are trimmed so GetFileName sees the last folder name. For
            // example, "D:\Music\" becomes "D:\Music", which gives "Music".
            cmd.Parameters.AddWithValue("@d", System.IO.Path.GetFileName(r.TrimEnd('\\', '/')));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Every exception is swallowed, not just "duplicate column". A failing column step leaves no
    /// trace, and the version is stamped anyway.
    /// </summary>
    static void TryExec(SqliteConnection c, string sql) { try { Exec(c, sql); } catch { /* already present */ } }

    static int GetUserVersion(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    static void SetUserVersion(SqliteConnection c, int v) => Exec(c, $"PRAGMA user_version={v};");

    const string Schema = """
CREATE TABLE IF NOT EXISTS roots (
    id            INTEGER PRIMARY KEY,
    path          TEXT NOT NULL UNIQUE,
    display_name  TEXT,
    last_scan_utc TEXT
);

CREATE TABLE IF NOT EXISTS artists (
    id            INTEGER PRIMARY KEY,
    artist_key    TEXT NOT NULL UNIQUE,      -- folded identity (stable across rescans)
    name          TEXT NOT NULL,             -- original Unicode display
    sort_name     TEXT NOT NULL,             -- folded, article-stripped
    thumb_path    TEXT,                       -- <artist>/folder.jpg
    backdrop_path TEXT,                       -- <artist>/backdrop.jpg
    logo_path     TEXT,                       -- <artist>/logo.png (transparent)
    mbid          TEXT,                       -- RESERVED: future metadata/art lookup
    tags_checked_at INTEGER,                   -- last tag-enrichment pass (NULL = never checked)
    thumb_source     TEXT,                     -- who set thumb_path: 'fanart' | 'wikipedia' | 'removed'
    thumb_source_url TEXT,                     -- provenance (e.g. the Wikipedia page) for review/delete
    is_present    INTEGER NOT NULL DEFAULT 1
);

-- album_key is the album's FOLDER identity (one folder = one album), so messy
-- real-world trees group correctly regardless of tag quality. artist_id is
-- resolved AFTER scanning (deferred), hence nullable here.
CREATE TABLE IF NOT EXISTS albums (
    id                INTEGER PRIMARY KEY,
    album_key         TEXT NOT NULL UNIQUE,
    artist_id         INTEGER REFERENCES artists(id),   -- set in the finalise pass
    title             TEXT NOT NULL,
    sort_title        TEXT NOT NULL,
    year              INTEGER,
    cover_path        TEXT,                   -- <album>/folder.jpg
    folder_path       TEXT,                   -- the album's track folder
    artist_folder     TEXT,                   -- parent folder (artist-folder hint + assets)
    is_compilation    INTEGER NOT NULL DEFAULT 0,
    track_count       INTEGER NOT NULL DEFAULT 0,   -- denormalised for instant display
    total_duration_ms INTEGER NOT NULL DEFAULT 0,
    mbid              TEXT,                   -- RESERVED: future lookup
    tags_checked_at   INTEGER,                -- last tag-enrichment pass (NULL = never checked)
    is_favourite      INTEGER NOT NULL DEFAULT 0,
    has_embedded_art  INTEGER NOT NULL DEFAULT 0,   -- any present track has embedded art (rolled up)
    is_present        INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS tracks (
    id                INTEGER PRIMARY KEY,
    album_id          INTEGER REFERENCES albums(id),
    artist_id         INTEGER REFERENCES artists(id),   -- album/grouping artist
    root_id           INTEGER REFERENCES roots(id),
    path              TEXT NOT NULL UNIQUE,
    title             TEXT NOT NULL,
    sort_title        TEXT NOT NULL,                    -- folded (also feeds search)
    track_artist_name TEXT,                             -- per-track performer (compilations)
    tag_album_artist  TEXT,                             -- raw ALBUMARTIST tag (drives artist resolution)
    track_no          INTEGER,
    disc_no           INTEGER,
    duration_ms       INTEGER NOT NULL DEFAULT 0,
    codec             TEXT,
    sample_rate       INTEGER,
    bit_depth         INTEGER,
    channels          INTEGER,
    bitrate           INTEGER,
    size_bytes        INTEGER,
    last_write_utc    TEXT,
    content_hash      TEXT,                  -- RESERVED: future dedup / move detection
    title_source      TEXT NOT NULL DEFAULT 'tag',  -- tag | inferred (future correction)
    is_present        INTEGER NOT NULL DEFAULT 1,    -- 0 => future "missing track detection"
    is_unreadable     INTEGER NOT NULL DEFAULT 0,
    is_favourite      INTEGER NOT NULL DEFAULT 0,
    has_embedded_art  INTEGER NOT NULL DEFAULT 0,    -- a picture is embedded in the audio file
    last_seen_scan    INTEGER
);

CREATE INDEX IF NOT EXISTS ix_albums_artist  ON albums(artist_id);
CREATE INDEX IF NOT EXISTS ix_albums_sort    ON albums(sort_title);
CREATE INDEX IF NOT EXISTS ix_tracks_album   ON tracks(album_id);
CREATE INDEX IF NOT EXISTS ix_tracks_artist  ON tracks(artist_id);
CREATE INDEX IF NOT EXISTS ix_tracks_seen    ON tracks(last_seen_scan);
CREATE INDEX IF NOT EXISTS ix_artists_sort   ON artists(sort_name);

-- Play history: one row per track play (track started). Drives the History view.
CREATE TABLE IF NOT EXISTS plays (
    id        INTEGER PRIMARY KEY,
    track_id  INTEGER NOT NULL,
    played_at INTEGER NOT NULL          -- unix ms
);
CREATE INDEX IF NOT EXISTS ix_plays_at ON plays(played_at);

-- User crates (ordered track lists, formerly "playlists"). Tracks are never owned: removing a
-- track from a crate, or deleting a crate, never touches the library. cover_track_id optionally
-- pins the crate's cover to one track's album art (else the first track's album is used).
CREATE TABLE IF NOT EXISTS crates (
    id             INTEGER PRIMARY KEY,
    name           TEXT NOT NULL,
    cover_track_id INTEGER,
    created_at     INTEGER NOT NULL,
    updated_at     INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS crate_tracks (
    crate_id INTEGER NOT NULL,
    track_id INTEGER NOT NULL,
    position INTEGER NOT NULL
);
CREATE INDEX IF NOT EXISTS ix_crate_tracks ON crate_tracks(crate_id, position);
CREATE INDEX IF NOT EXISTS ix_crate_tracks_track ON crate_tracks(track_id);

CREATE TABLE IF NOT EXISTS scan_errors (
    id      INTEGER PRIMARY KEY,
    path    TEXT,
    stage   TEXT,
    message TEXT,
    ts_utc  TEXT
);

-- Tag enrichment (genre / kind / gender) sourced from MusicBrainz. Stored at the
-- entity it's derived from (artist or album); a TRACK inherits the union of its
-- album's + its artist's tags. Multi-valued — an album/artist can have several
-- genres. FUTURE: more tag_types (mood, label, decade…) plug in with no DDL change.
CREATE TABLE IF NOT EXISTS enrichment_tags (
    id          INTEGER PRIMARY KEY,
    entity_type TEXT NOT NULL,                 -- 'artist' | 'album'
    entity_id   INTEGER NOT NULL,
    tag_type    TEXT NOT NULL,                 -- 'genre' | 'kind' | 'gender'
    tag_value   TEXT NOT NULL,
    score       INTEGER NOT NULL DEFAULT 0,    -- MB vote count (genre ranking)
    source      TEXT,
    UNIQUE(entity_type, entity_id, tag_type, tag_value)
);
CREATE INDEX IF NOT EXISTS ix_etags_entity ON enrichment_tags(entity_type, entity_id);
CREATE INDEX IF NOT EXISTS ix_etags_value  ON enrichment_tags(tag_type, tag_value);

-- Small key/value store for app state (e.g. "has Find missing artwork completed?",
-- which gates the Wikipedia photo lookup). Created on every Init, so existing DBs get it.
CREATE TABLE IF NOT EXISTS app_meta (
    key   TEXT PRIMARY KEY,
    value TEXT
);

-- Accent/case-insensitive full-text search across all entity types.
CREATE VIRTUAL TABLE IF NOT EXISTS search_index USING fts5(
    entity_type UNINDEXED,
    entity_id   UNINDEXED,
    name,
    folded,
    tokenize = "unicode61 remove_diacritics 2"
);
""";
}
