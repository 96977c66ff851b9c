/*
 * Scans every configured library root for audio files, reads their tags and writes tracks, albums
 * and artists into a SQLite database, then rebuilds album counts, artist presence and the search
 * index. StartScanAsync lets one scan run at a time on a background task. RunAsync first collects
 * file paths into a list, then feeds them through a bounded channel to 2–8 worker tasks that call
 * ProcessFile. The workers pass their results through a second channel to PersistAsync, the only
 * reader, which writes them in 400-row transactions. Finalise then marks missing tracks, resolves
 * artists and rebuilds derived tables. The Interlocked counters and Status are shared by all
 * workers and the persister.
 */
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Dapper;
using Microsoft.Data.Sqlite;
using Cylevio.Server.Core;
using Cylevio.Server.Data;

namespace Cylevio.Server.Scanning;

public sealed class ScanService
{
    /// <summary>
    /// Progress object written by the background scan, its workers and the persister while a scan
    /// runs; each counter is copied in from the matching Interlocked field below.
    /// </summary>
    public ScanStatus Status { get; } = new();
    private readonly Database _db;
    private readonly ILogger<ScanService> _log;
    /// <summary>
    /// 0 when idle and 1 while a scan runs; it is only changed through Interlocked, so two callers
    /// cannot both start a scan.
    /// </summary>
    private int _running;
    /// <summary>
    /// These counters are incremented with Interlocked from parallel workers and reset at the start
    /// of each RunAsync.
    /// </summary>
    private long _filesSeen;
    private long _upserted;
    private long _unchanged;
    private long _errors;

    public ScanService(Database db, ILogger<ScanService> log)
    {
        _db = db;
        _log = log;
    }

    public Task StartScanAsync(CancellationToken ct = default)
    {
        // CompareExchange sets 1 only if the value was 0. A second call during a scan gets an
        // already completed task, not the running scan's task.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return Task.CompletedTask; // already scanning

        // Exceptions are logged and turned into ScanState.Failed instead of faulting the returned
        // task, and the finally block clears _running so a later call can start a new scan.
        return Task.Run(async () =>
        {
            try { await RunAsync(ct); }
            catch (Exception ex)
            {
                _log.LogError(ex, "Scan failed");
                Status.State = ScanState.Failed;
            }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Unix-millisecond start time used as this scan's stamp in tracks.last_seen_scan. Finalise
        // treats any track in a scanned root without this stamp as no longer present.
        var scanId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Status.State = ScanState.Scanning;
        Status.StartedUtc = DateTimeOffset.UtcNow;
        Status.FinishedUtc = null;
        // Counters are reset here, not in the constructor, because the service is reused across
        // scans.
        _filesSeen = _upserted = _unchanged = _errors = 0;
        Status.FilesSeen = Status.TracksUpserted = Status.Unchanged = Status.Errors = 0;
        Status.Total = 0;
        Status.Phase = null;

        var roots = LoadRoots();
        // Path→(size, mtime) snapshot taken before any worker starts; workers only read it.
        var existing = LoadExistingFiles();

        // Phase A: discovery (recursive), collected into a list
        Status.Phase = "discovering";
        var discovered = new List<Discovered>();
        // Only roots that were reachable are recorded, so Finalise reconciles presence only under
        // them. Tracks on an unreachable root keep their is_present value.
        var scannedRoots = new List<long>();
        foreach (var (rootId, rootPath) in roots)
        {
            // Cancellation stops discovery early; the later phases also receive the token.
            if (ct.IsCancellationRequested) break;
            if (!SafeDirExists(rootPath)) { _log.LogWarning("Root unreachable, skipping: {Root}", rootPath); continue; }
            scannedRoots.Add(rootId);
            Status.CurrentRoot = rootPath;
            foreach (var f in EnumerateAudioFiles(rootPath))
            {
                if (ct.IsCancellationRequested) break;
                discovered.Add(new Discovered(f, rootId, rootPath));
                // Total is updated on every file so progress shows the discovered count growing
                // during discovery.
                Status.Total = discovered.Count;
            }
        }
        Status.Total = discovered.Count;

        // Phase B: parallel metadata read/parse
        Status.Phase = "scanning";
        // Both channels hold at most 4000 items, so the producer or the workers wait when the next
        // stage falls behind. SingleWriter matches the single producer, and SingleReader matches
        // PersistAsync as the only consumer of processed.
        var files = Channel.CreateBounded<Discovered>(new BoundedChannelOptions(4000) { SingleWriter = true });
        var processed = Channel.CreateBounded<ScannedTrack>(new BoundedChannelOptions(4000) { SingleReader = true });

        var producer = Task.Run(async () =>
        {
            foreach (var d in discovered)
            {
                if (ct.IsCancellationRequested) break;
                await files.Writer.WriteAsync(d, ct);
            }
            files.Writer.Complete();
        }, ct);

        // One worker per processor, kept between 2 and 8: 16 cores gives 8 workers, 1 core gives
        // 2.
        var workers = Math.Clamp(Environment.ProcessorCount, 2, 8);
        var workerTasks = Enumerable.Range(0, workers).Select(_ => Task.Run(async () =>
        {
            await foreach (var d in files.Reader.ReadAllAsync(ct))
            {
                Interlocked.Increment(ref _filesSeen);
                Status.FilesSeen = _filesSeen;
                // A null result means ProcessFile already counted and logged an exception, so
                // nothing is persisted for that file.
                var scanned = ProcessFile(d, existing);
                if (scanned != null) await processed.Writer.WriteAsync(scanned, ct);
            }
        }, ct)).ToArray();

        // Completing processed once every worker ends is what lets PersistAsync's ReadAllAsync
        // loop finish. ContinueWith runs however the workers end.
        var workersDone = Task.WhenAll(workerTasks).ContinueWith(_ => processed.Writer.Complete(), TaskScheduler.Default);

        // Phase C: persist
        await PersistAsync(processed.Reader, scanId, ct);

        // The producer is awaited only after persisting, so any exception it threw surfaces here
        // before Finalise runs.
        await producer;
        // Finalise: reconcile presence per scanned root
        Finalise(scanId, scannedRoots);

        var st = Status;
        st.State = ScanState.Completed;
        st.FinishedUtc = DateTimeOffset.UtcNow;
        // When StartedUtc is unset it falls back to FinishedUtc, which gives 0 ms. For example,
        // 1200 files in 8000 ms gives 150.0 files/s, and 0 ms gives 0 instead of dividing by zero.
        st.ElapsedMs = (long)(st.FinishedUtc!.Value - (st.StartedUtc ?? st.FinishedUtc.Value)).TotalMilliseconds;
        st.FilesPerSecond = st.ElapsedMs > 0 ? Math.Round(st.FilesSeen / (st.ElapsedMs / 1000.0), 1) : 0;
        _log.LogInformation("Scan complete: {Tracks} upserted, {Unchanged} unchanged, {Errors} errors in {Ms} ms ({Rate} files/s)",
            st.TracksUpserted, st.Unchanged, st.Errors, st.ElapsedMs, st.FilesPerSecond);
    }

    /// <summary>
    /// A discovered file path together with the root id and root path it was found under.
    /// </summary>
    private readonly record struct Discovered(string Path, long RootId, string RootPath);

    /// <summary>
    /// One file's result from ProcessFile. When Unchanged is set, only Path is filled and
    /// PersistAsync just restamps the existing row.
    /// </summary>
    private sealed class ScannedTrack
    {
        public required string Path { get; init; }
        public bool Unchanged { get; init; }
        public bool Unreadable { get; init; }
        public string? Error { get; init; }
        public long RootId { get; init; }
        public string AlbumKey { get; init; } = "";
        public string AlbumTitle { get; init; } = "";
        public string AlbumDir { get; init; } = "";
        public string? ArtistFolder { get; init; }
        public int? Year { get; init; }
        public string Title { get; init; } = "";
        public string SortTitle { get; init; } = "";
        /// <summary>
        /// Either "tag" or "inferred". ResolveArtists only trusts performer names from rows marked
        /// "tag" for its second-priority artist choice.
        /// </summary>
        public string TitleSource { get; init; } = "tag";
        public string? TagAlbumArtist { get; init; }
        public string? Performer { get; init; }
        public int? TrackNo { get; init; }
        public int? DiscNo { get; init; }
        public long DurationMs { get; init; }
        public string? Codec { get; init; }
        public int? SampleRate { get; init; }
        public int? BitDepth { get; init; }
        public int? Channels { get; init; }
        public int? Bitrate { get; init; }
        public long SizeBytes { get; init; }
        /// <summary>
        /// Round-trip ("o") timestamp string, compared verbatim with the next scan's value.
        /// </summary>
        public string LastWriteUtc { get; init; } = "";
        public bool HasEmbeddedArt { get; init; }
    }

    /// <summary>
    /// Case-insensitive, so ".FLAC" and ".Mp3" are picked up as well.
    /// </summary>
    private static readonly HashSet<string> AudioExt = new(StringComparer.OrdinalIgnoreCase)
        { ".flac", ".mp3", ".wav", ".m4a" };

    // CD N / Disc N / Disk N folder, or a folder name ending in such a marker
    private static readonly Regex PureDisc = new(@"^(?:cd|disc|disk)\s*(?<n>\d+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a disc marker at the end of a folder name, with optional separators and brackets.
    /// For "Album Name (Disc 2)", n is 2 and removing the match leaves "Album Name".
    /// </summary>
    private static readonly Regex DiscSuffix = new(@"[\s,;:_\-]*[\(\[]?\s*(?:cd|disc|disk)\s*(?<n>\d+)\s*[\)\]]?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// One to three leading digits followed by a word boundary: "07 Song" gives 7, while "2001
    /// Space" gives no match because no word boundary follows any 1–3 digit prefix.
    /// </summary>
    private static readonly Regex LeadingNum = new(@"^\s*(\d{1,3})\b", RegexOptions.Compiled);
    /// <summary>
    /// Removes a leading track number and an optional separator: "07 - Song" becomes "Song".
    /// </summary>
    private static readonly Regex LeadingNumStrip = new(@"^\s*\d{1,3}\s*[-_.]?\s*", RegexOptions.Compiled);

    /// <summary>
    /// Returns null only when an exception was caught; a file whose tags cannot be read still
    /// produces a track.
    /// </summary>
    private ScannedTrack? ProcessFile(Discovered d, Dictionary<string, (long size, string mtime)> existing)
    {
        try
        {
            var fi = new FileInfo(d.Path);
            // The mtime is formatted with "o" so that it matches the stored last_write_utc string
            // exactly in the comparison below.
            var mtime = fi.LastWriteTimeUtc.ToString("o");

            // Incremental: cheap size+mtime stat compare skips decode for unchanged files
            if (existing.TryGetValue(d.Path, out var old) && old.size == fi.Length && old.mtime == mtime)
            {
                // The lookup uses the case-insensitive comparer from LoadExistingFiles.
                Interlocked.Increment(ref _unchanged);
                Status.Unchanged = _unchanged;
                return new ScannedTrack { Path = d.Path, Unchanged = true };  // just touch last_seen_scan
            }

            // An unreadable file still gets a row with empty tags and Unreadable set, so
            // PersistAsync also writes a scan_errors entry for it.
            var tags = MetadataReader.TryRead(d.Path, out var readError);
            var unreadable = tags == null;
            tags ??= new TrackTags();
            if (unreadable) { Interlocked.Increment(ref _errors); Status.Errors = _errors; }

            // ---- grouping ----
            var dir = Path.GetDirectoryName(d.Path) ?? d.RootPath;
            var fileNameNoExt = Path.GetFileNameWithoutExtension(d.Path);
            var dirName = Path.GetFileName(dir);

            // CD/Disc folder suppression: breadcrumb "Album — Artist" stays intact
            int? discFromFolder = null;
            // The folder name is used as the album title only when the file has no Album tag.
            string albumKeyName = dirName;
            bool cdFolder = false;
            // A folder named only as a disc, e.g. ".../Album/CD2", gives disc 2, and the parent
            // folder "Album" supplies the fallback album name.
            var m1 = PureDisc.Match(dirName);
            if (m1.Success)
            {
                discFromFolder = ParseInt(m1.Groups["n"].Value);
                var parent = Path.GetDirectoryName(dir);
                // Parent is null when dir is a filesystem root; the disc folder's own name is used
                // then.
                albumKeyName = parent is null ? dirName : Path.GetFileName(parent);
                cdFolder = true;
            }
            else
            {
                var m2 = DiscSuffix.Match(dirName);
                if (m2.Success)
                {
                    discFromFolder = ParseInt(m2.Groups["n"].Value);
                    // If removing the marker leaves nothing, albumKeyName stays the full folder
                    // name.
                    var stripped = DiscSuffix.Replace(dirName, "").Trim().Trim(',', ';', ':', '-', '(', ')').Trim();
                    if (stripped.Length > 0) albumKeyName = stripped;
                    cdFolder = true;
                }
            }

            // artist folder (parent of the album folder, unless that is the root)
            string? artistFolder = Path.GetDirectoryName(dir);
            // For files directly in Root/Album, the parent is the root itself, so they get no
            // artist folder.
            if (artistFolder != null && PathEquals(artistFolder, d.RootPath)) artistFolder = null;

            // track artist from filename Artist - Title
            var (fileArtist, fileTitle) = ParseFilename(fileNameNoExt);

            // Title resolution: tag title only. If no tag title, infer from Artist – Title
            // filename or fall back to the cleaned filename (leading #/dash stripped).
            var hasTagTitle = !string.IsNullOrWhiteSpace(tags.Title);
            // With no title tag, "Artist - Song.mp3" gives the title "Song" and the performer
            // "Artist".
            var title = hasTagTitle ? tags.Title! : fileTitle;
            var titleSource = hasTagTitle ? "tag" : "inferred";

            var performer = tags.Performer ?? fileArtist;
            // Only a null Album tag falls back to the folder-derived name, and "Unknown Album" is
            // used when that name is blank too.
            var albumTitle = tags.Album ?? (string.IsNullOrWhiteSpace(albumKeyName) ? "Unknown Album" : albumKeyName);

            // Same album under one artist folder wins: the CD# (or "Album - Artist") breadcrumb is
            // only a fallback identity when there is no artist folder to anchor on. Otherwise
            // CD1 and CD2 of one release split into two albums the instant their tags disagree.
            var albumKey = cdFolder && artistFolder != null
                ? Text.Fold(artistFolder) + "|disc|" + Text.Fold(albumTitle)
                : Text.Fold(dir);
            // A disc-only folder such as "CD2" sits inside its album folder, so its artist folder is
            // one level further up (the album key above is left as it was).
            if (m1.Success && artistFolder != null)
            {
                // Example: ".../Artist/Album/CD1/a.flac" and ".../CD2/b.flac", both tagged Album
                // "X", share artistFolder ".../Artist/Album", so both get the key
                // Fold(".../Artist/Album")|disc|Fold("X") and merge. The stored artist folder then
                // moves up to ".../Artist".
                artistFolder = Path.GetDirectoryName(artistFolder);
                if (artistFolder != null && PathEquals(artistFolder, d.RootPath)) artistFolder = null;
            }

            // Positive tag values win. Otherwise the track number comes from the filename ("03
            // Song" gives 3) and the disc number from the folder marker.
            int? trackNo = tags.TrackNo > 0 ? tags.TrackNo : ParseLeadingNum(fileNameNoExt);
            int? discNo = tags.DiscNo > 0 ? tags.DiscNo : discFromFolder;

            var ext = Path.GetExtension(d.Path);
            // Numeric tag values of zero or less are stored as NULL rather than 0.
            return new ScannedTrack
            {
                Path = d.Path,
                RootId = d.RootId,
                AlbumKey = albumKey,
                AlbumTitle = albumTitle,
                AlbumDir = dir,
                ArtistFolder = artistFolder,
                Year = tags.Year > 0 ? tags.Year : null,
                Title = title,
                SortTitle = Text.Fold(title),
                TitleSource = titleSource,
                TagAlbumArtist = tags.AlbumArtist,
                Performer = performer,
                TrackNo = trackNo,
                DiscNo = discNo,
                DurationMs = tags.DurationMs,
                Codec = CodecLabel(ext),
                SampleRate = tags.SampleRate > 0 ? tags.SampleRate : null,
                BitDepth = tags.BitDepth > 0 ? tags.BitDepth : null,
                Channels = tags.Channels > 0 ? tags.Channels : null,
                Bitrate = tags.Bitrate > 0 ? tags.Bitrate : null,
                SizeBytes = fi.Length,
                HasEmbeddedArt = tags.HasEmbeddedArt,
                LastWriteUtc = mtime,
                Unreadable = unreadable,
                Error = readError,
            };
        }
        catch (Exception ex)
        {
            // No row is written, so an existing track for this path keeps its old last_seen_scan,
            // and Finalise marks it not present if its root was scanned.
            Interlocked.Increment(ref _errors);
            Status.Errors = _errors;
            _log.LogDebug(ex, "Process failed: {Path}", d.Path);
            return null;
        }
    }

    // strip leading track "# - " from a filename for use as a title
    private static string CleanFilename(string name)
    {
        // If stripping leaves nothing, the trimmed original is returned: "07" stays "07".
        var clean = LeadingNumStrip.Replace(name, "").Trim();
        return clean.Length > 0 ? clean : name.Trim();
    }

    // ---- persistence ----
    private async Task PersistAsync(ChannelReader<ScannedTrack> reader, long scanId, CancellationToken ct)
    {
        // Album key→id for this run, so the album upsert and cover lookup happen once per album.
        var albumCache = new Dictionary<string, long>();
        using var conn = _db.Open();
        // One connection serves the whole persist loop; PersistAsync is the channel's only reader,
        // so no other code uses this connection.
        var tx = conn.BeginTransaction();

        int inBatch = 0;
        var lastInterim = DateTime.UtcNow;
        await foreach (var st in reader.ReadAllAsync(ct))
        {
            // A failure in one track is counted and logged, and the loop moves on to the next
            // track.
            try
            {
                if (st.Unchanged) { TouchTrack(conn, tx, st.Path, scanId); }
                else
                {
                    var albumId = GetOrCreateAlbum(conn, tx, st, albumCache);
                    UpsertTrack(conn, tx, st, albumId, scanId);
                    if (st.Unreadable) LogError(conn, tx, st.Path, "metadata", st.Error ?? "unreadable");

                    Interlocked.Increment(ref _upserted);
                    Status.TracksUpserted = _upserted;
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Persist failed: {Path}", st.Path);
                Interlocked.Increment(ref _errors);
                Status.Errors = _errors;
            }
            // The transaction is committed every 400 tracks.
            if (++inBatch >= 400)
            {
                tx.Commit(); tx.Dispose();
                // Incremental: resolve already-written tracks to artists + roll up albums
                // periodically so the library fills in as the scan runs (at most once every 4 s).
                if (DateTime.UtcNow - lastInterim > TimeSpan.FromSeconds(4))
                {
                    // This runs between Commit and the next BeginTransaction because
                    // ResolveArtists and RollupAlbums open their own transactions on this
                    // connection, which Microsoft.Data.Sqlite does not allow while another is
                    // active. With full: false, only tracks that have no artist yet get one.
                    try { ResolveArtists(conn, full: false); RollupAlbums(conn); }
                    catch (Exception ex) { _log.LogDebug(ex, "Interim resolve skipped"); }
                    lastInterim = DateTime.UtcNow;
                }
                tx = conn.BeginTransaction(); inBatch = 0;
            }
        }
        // Commits the last partial batch, which is empty when the count was an exact multiple of
        // 400.
        tx.Commit(); tx.Dispose();
    }

    private long GetOrCreateAlbum(SqliteConnection c, SqliteTransaction tx, ScannedTrack st,
                                  Dictionary<string, long> cache)
    {
        // A cache hit skips the database, so later tracks of the same album in this run do not
        // update its year or cover.
        if (cache.TryGetValue(st.AlbumKey, out var id)) return id;

        // For disc folders AlbumDir is the disc folder of the first track seen, so the cover is
        // looked up there.
        var cover = AssetResolver.ResolveAlbumCover(st.AlbumDir);

        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // On conflict the existing title, sort_title and folder_path are kept, and year, cover and
        // artist_folder are filled only where they are still NULL. RETURNING yields the id in both
        // the insert and the update case.
        cmd.CommandText = @"
INSERT INTO albums(album_key, title, sort_title, year, cover_path, folder_path, artist_folder, is_present)
VALUES(@k, @t, @s, @y, @cov, @dir, @af, 1)
ON CONFLICT(album_key) DO UPDATE SET
    is_present = 1,
    year = COALESCE(albums.year, excluded.year),
    cover_path = COALESCE(albums.cover_path, excluded.cover_path),
    artist_folder = COALESCE(albums.artist_folder, excluded.artist_folder)
RETURNING id;";
        cmd.Parameters.AddWithValue("@k", st.AlbumKey);
        cmd.Parameters.AddWithValue("@t", st.AlbumTitle);
        cmd.Parameters.AddWithValue("@s", Text.SortKey(st.AlbumTitle));
        cmd.Parameters.AddWithValue("@y", (object?)st.Year ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cov", (object?)cover ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dir", (object?)st.AlbumDir ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@af", (object?)st.ArtistFolder ?? DBNull.Value);
        id = Convert.ToInt64(cmd.ExecuteScalar());
        cache[st.AlbumKey] = id;
        return id;
    }

    private static void UpsertTrack(SqliteConnection c, SqliteTransaction tx, ScannedTrack st, long albumId, long scanId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // New rows start with artist_id NULL. On conflict, artist_id and root_id are left out of
        // the update, so an existing track keeps them until ResolveArtists reassigns the artist.
        cmd.CommandText = @"
INSERT INTO tracks(path, album_id, artist_id, root_id, title, sort_title, track_artist_name, tag_album_artist,
                   track_no, disc_no, duration_ms, codec, sample_rate, bit_depth, channels,
                   bitrate, size_bytes, last_write_utc, title_source, is_present, is_unreadable, has_embedded_art, last_seen_scan)
VALUES(@path, @album, NULL, @root, @title, @sort, @tan, @taa, @trk, @disc, @dur, @codec,
       @sr, @bd, @ch, @br, @size, @mtime, @tsrc, 1, @unread, @hea, @scan)
ON CONFLICT(path) DO UPDATE SET
    album_id=excluded.album_id, title=excluded.title, sort_title=excluded.sort_title,
    track_artist_name=excluded.track_artist_name, tag_album_artist=excluded.tag_album_artist,
    track_no=excluded.track_no, disc_no=excluded.disc_no, duration_ms=excluded.duration_ms,
    codec=excluded.codec, sample_rate=excluded.sample_rate, bit_depth=excluded.bit_depth,
    channels=excluded.channels, bitrate=excluded.bitrate, size_bytes=excluded.size_bytes,
    last_write_utc=excluded.last_write_utc, title_source=excluded.title_source,
    is_present=1, is_unreadable=excluded.is_unreadable, has_embedded_art=excluded.has_embedded_art, last_seen_scan=excluded.last_seen_scan;";
        cmd.Parameters.AddWithValue("@path", st.Path);
        cmd.Parameters.AddWithValue("@album", albumId);
        cmd.Parameters.AddWithValue("@root", st.RootId);
        cmd.Parameters.AddWithValue("@title", st.Title);
        cmd.Parameters.AddWithValue("@sort", st.SortTitle);
        cmd.Parameters.AddWithValue("@tan", (object?)st.Performer ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@taa", (object?)st.TagAlbumArtist ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@trk", (object?)st.TrackNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@disc", (object?)st.DiscNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@dur", st.DurationMs);
        cmd.Parameters.AddWithValue("@codec", (object?)st.Codec ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sr", (object?)st.SampleRate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@bd", (object?)st.BitDepth ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ch", (object?)st.Channels ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@br", (object?)st.Bitrate ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@size", st.SizeBytes);
        cmd.Parameters.AddWithValue("@mtime", st.LastWriteUtc);
        cmd.Parameters.AddWithValue("@tsrc", st.TitleSource);
        cmd.Parameters.AddWithValue("@unread", st.Unreadable ? 1 : 0);
        cmd.Parameters.AddWithValue("@hea", st.HasEmbeddedArt ? 1 : 0);
        cmd.Parameters.AddWithValue("@scan", scanId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Used for unchanged files; it only restamps the scan id and presence, and leaves tag-derived
    /// columns and album links untouched.
    /// </summary>
    private static void TouchTrack(SqliteConnection c, SqliteTransaction tx, string path, long scanId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE tracks SET last_seen_scan=@scan, is_present=1 WHERE path=@path;";
        cmd.Parameters.AddWithValue("@scan", scanId);
        cmd.Parameters.AddWithValue("@path", path);
        cmd.ExecuteNonQuery();
    }

    private static void LogError(SqliteConnection c, SqliteTransaction tx, string path, string stage, string message)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO scan_errors(path, stage, message, ts_utc) VALUES(@p,@s,@m,@t);";
        cmd.Parameters.AddWithValue("@p", path);
        cmd.Parameters.AddWithValue("@s", stage);
        // Messages are cut to their first 500 characters.
        cmd.Parameters.AddWithValue("@m", message.Length > 500 ? message[..500] : message);
        cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    // ---- finalise: presence reconcile, FTS, artist resolution ----
    private void Finalise(long scanId, List<long> scannedRootIds)
    {
        // Root ids 1 and 3 become "[1,3]", bound as one parameter and expanded by SQLite's
        // json_each. An empty list gives "[]", which matches no rows.
        var rootsJson = "[" + string.Join(",", scannedRootIds) + "]";
        using var conn = _db.Open();
        using (var tx = conn.BeginTransaction())
        {
            // tracks not seen this scan within scanned roots become not-present
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // This covers files that vanished and files whose processing threw, because
                // neither got this scan's stamp.
                cmd.CommandText = @"UPDATE tracks SET is_present = 0
WHERE (last_seen_scan IS NULL OR last_seen_scan <> @scan)
  AND root_id IN (SELECT value FROM json_each(@roots));";
                cmd.Parameters.AddWithValue("@scan", scanId);
                cmd.Parameters.AddWithValue("@roots", rootsJson);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        // ---- artist resolution ----
        ResolveArtists(conn);

        using var tx2 = conn.BeginTransaction();
        // The same rollup as RollupAlbums, but combined with artist presence, the search rebuild
        // and the root timestamps in one transaction.
        Run(conn, tx2, @"UPDATE albums SET
    track_count = (SELECT COUNT(*) FROM tracks t WHERE t.album_id = albums.id AND t.is_present = 1),
    total_duration_ms = (SELECT COALESCE(SUM(duration_ms),0) FROM tracks t WHERE t.album_id = albums.id AND t.is_present = 1),
    has_embedded_art = (SELECT CASE WHEN EXISTS(SELECT 1 FROM tracks t WHERE t.album_id = albums.id AND t.is_present = 1 AND t.has_embedded_art = 1) THEN 1 ELSE 0 END);");
        // Albums with no present tracks are hidden, not deleted.
        Run(conn, tx2, "UPDATE albums SET is_present = CASE WHEN track_count > 0 THEN 1 ELSE 0 END;");
        // An artist counts as present only while some present track references it.
        Run(conn, tx2, @"UPDATE artists SET is_present =
    CASE WHEN (SELECT COUNT(*) FROM tracks t WHERE t.artist_id = artists.id AND t.is_present = 1) > 0
         THEN 1 ELSE 0 END;");

        // FTS rebuild
        Run(conn, tx2, "DELETE FROM search_index;");
        // search_index is rebuilt from scratch. Each track's folded text is its sort title plus
        // its performer, so searching for a performer also finds their tracks.
        Run(conn, tx2, "INSERT INTO search_index(entity_type, entity_id, name, folded) SELECT 'artist', id, name, sort_name FROM artists WHERE is_present = 1;");
        Run(conn, tx2, "INSERT INTO search_index(entity_type, entity_id, name, folded) SELECT 'album', id, title, sort_title FROM albums WHERE is_present = 1;");
        Run(conn, tx2, "INSERT INTO search_index(entity_type, entity_id, name, folded) SELECT 'track', id, title, COALESCE(sort_title,'') || ' ' || COALESCE(track_artist_name,'') FROM tracks WHERE is_present = 1;");

        // Only roots that were reachable in this scan get a new last_scan_utc.
        Run(conn, tx2, "UPDATE roots SET last_scan_utc = @t WHERE id IN (SELECT value FROM json_each(@roots));",
            ("@t", DateTimeOffset.UtcNow.ToString("o")), ("@roots", rootsJson));
        tx2.Commit();
    }

    /// <summary>
    /// Picks one artist per album and writes it to the album and its tracks. full: true
    /// re-propagates the artist to every track and also resolves artist images from folders.
    /// </summary>
    private void ResolveArtists(SqliteConnection conn, bool full = true)
    {
        // per-album track-artist groups (present tracks only)
        var tagGroups = LoadGroups(conn, "tag_album_artist");
        // Groups: distinct album-artist tags, performer values only from tracks with tag titles
        // (performers not inferred from filenames), and all performer values.
        var tagTitleGroups = LoadGroups(conn, "track_artist_name", "AND title_source='tag'");
        var trackGroups = LoadGroups(conn, "track_artist_name");

        var albums = conn.Query<(long Id, string? ArtistFolder)>(
            "SELECT id Id, artist_folder ArtistFolder FROM albums;").ToList();
        var artistCache = new Dictionary<string, long>();
        var albumFolderArtist = new Dictionary<long, string>();  // for image resolution later

        using (var tx = conn.BeginTransaction())
        {
            foreach (var a in albums)
            {
                var tags = DropWatermarks(tagGroups.GetValueOrDefault(a.Id));
                var tagTitles = DropWatermarks(tagTitleGroups.GetValueOrDefault(a.Id));
                var extras = DropWatermarks(trackGroups.GetValueOrDefault(a.Id));

                // An album is flagged as a compilation when it has more than one distinct
                // performer or album-artist value.
                var distinctExtra = (extras?.Count ?? 0) > 1 || (tags?.Count ?? 0) > 1;

                string name;
                // Priority: a single album-artist tag; several tags give "Various Artists"; then a
                // single performer from tag-titled tracks; then the artist folder's name; then a
                // single performer of any kind; otherwise "Various Artists". Missing and empty
                // lists both fall through.
                if (tags != null && tags.Count == 1) name = tags[0];
                else if (tags != null && tags.Count > 1) name = "Various Artists";
                else if (tagTitles != null && tagTitles.Count == 1) name = tagTitles[0];
                else if (a.ArtistFolder is { Length: > 0 }) name = Path.GetFileName(a.ArtistFolder.TrimEnd('\\', '/'));
                else if (extras != null && extras.Count == 1) name = extras[0];
                else name = "Various Artists";

                if (string.IsNullOrWhiteSpace(name)) name = "Unknown Artist";

                var artistId = GetOrCreateArtist(conn, tx, name, artistCache);

                // The first album folder seen for each artist is the one used for image lookup.
                if (a.ArtistFolder is { Length: > 0 } && !albumFolderArtist.ContainsKey(artistId))
                    albumFolderArtist[artistId] = a.ArtistFolder;

                // The artist and compilation flag of each album are rewritten on every call.
                Run(conn, tx, "UPDATE albums SET artist_id=@a, is_compilation=@c WHERE id=@id;",
                    ("@a", artistId), ("@c", distinctExtra ? 1 : 0), ("@id", a.Id));
            }
            tx.Commit();
        }

        // propagate album artist onto tracks (full rescan; incremental fills stragglers)
        Run(conn, null, @"UPDATE tracks SET artist_id = (SELECT artist_id FROM albums WHERE albums.id = tracks.album_id) WHERE album_id IS NOT NULL"
            + (full ? ";" : " AND artist_id IS NULL;"));

        // artist thumb fallback: first album cover
        Run(conn, null, @"UPDATE artists SET thumb_path = (
    SELECT cover_path FROM albums a WHERE a.artist_id = artists.id AND a.cover_path IS NOT NULL ORDER BY a.id LIMIT 1)
WHERE thumb_path IS NULL;");

        // image resolution (full rescan only)
        if (!full) return;
        // Per-artist image lookup. A failure for one folder is skipped silently, and COALESCE
        // keeps existing paths for any image kind the resolver did not find, including the
        // cover-based thumb fallback.
        foreach (var (artistId, folder) in albumFolderArtist)
        {
            try
            {
                var (thumb, backdrop, logo) = AssetResolver.ResolveArtist(folder);
                // When nothing is found, the row is not written at all.
                if (thumb == null && backdrop == null && logo == null) continue;
                Run(conn, null, @"UPDATE artists SET
    thumb_path = COALESCE(@thumb, thumb_path),
    backdrop_path = COALESCE(@back, backdrop_path),
    logo_path = COALESCE(@logo, logo_path)
WHERE id=@id;",
                    ("@thumb", thumb ?? (object)DBNull.Value), ("@back", backdrop ?? (object)DBNull.Value),
                    ("@logo", logo ?? (object)DBNull.Value), ("@id", artistId));
            }
            catch { }
        }
    }

    /// <summary>
    /// Interim version of Finalise's album rollup, used during persisting; it leaves artist
    /// presence and the search index alone.
    /// </summary>
    private void RollupAlbums(SqliteConnection conn)
    {
        using var tx = conn.BeginTransaction();
        Run(conn, tx, @"UPDATE albums SET
    track_count = (SELECT COUNT(*) FROM tracks t WHERE t.album_id = albums.id AND t.is_present = 1),
    total_duration_ms = (SELECT COALESCE(SUM(duration_ms),0) FROM tracks t WHERE t.album_id = albums.id AND t.is_present = 1),
    has_embedded_art = (SELECT CASE WHEN EXISTS(SELECT 1 FROM tracks t WHERE t.album_id = albums.id AND t.is_present = 1 AND t.has_embedded_art = 1) THEN 1 ELSE 0 END);");
        Run(conn, tx, "UPDATE albums SET is_present = CASE WHEN track_count > 0 THEN 1 ELSE 0 END;");
        tx.Commit();
    }

    /// <summary>
    /// Returns the distinct non-blank values per album for present tracks. column and extra are
    /// spliced into the SQL text, so they must be column names and SQL clauses, not data.
    /// </summary>
    private static Dictionary<long, List<string>> LoadGroups(SqliteConnection conn, string column, string extra = "")
    {
        var rows = conn.Query<(long AlbumId, string V)>(
            $"SELECT album_id AlbumId, {column} V FROM tracks " +
            $"WHERE is_present=1 AND album_id IS NOT NULL AND {column} IS NOT NULL AND TRIM({column})<>'' {extra} " +
            $"GROUP BY album_id, {column};");
        var dict = new Dictionary<long, List<string>>();
        foreach (var r in rows)
        {
            if (!dict.TryGetValue(r.AlbumId, out var list)) dict[r.AlbumId] = list = new List<string>();
            list.Add(r.V);
        }
        return dict;
    }

    // artist-value aliases that mean "this release is by a compilation", not a
    // single person — normalised to one bucket so they merge into Various Artists
    private static readonly HashSet<string> VariousAliases = new(StringComparer.Ordinal)
    {
        "various", "various artists", "va", "v.a.", "compilation", "compilations", "diverse"
    };

    // junk sentinels found in corrupt tag values, normalised to one bucket too
    private static readonly HashSet<string> JunkArtistNames = new(StringComparer.Ordinal)
    {
        "artist", "title", "album", "track", "unknown", "unknown artist", "na", "none"
    };

    // watermark / promo-URL values scrubbed out of the library
    private static readonly Regex WatermarkDomain =
        new(@"^[a-z0-9][a-z0-9.\-]*\.(com|net|org|info|biz|xyz|club|online|store|shop)\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static bool IsWatermarkArtist(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.Trim();
        return n.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            || WatermarkDomain.IsMatch(n);
    }

    /// <summary>
    /// Null stays null, but the result may be an empty list, which ResolveArtists' Count checks
    /// treat like no values.
    /// </summary>
    private static List<string>? DropWatermarks(List<string>? names)
        => names?.Where(n => !IsWatermarkArtist(n)).ToList();

    /// <summary>
    /// The alias sets are checked against the SortKey result, not the raw name. Compilation aliases
    /// and watermarks go to the Various Artists bucket, and junk sentinels go to the Unknown Artist
    /// bucket.
    /// </summary>
    private static long GetOrCreateArtist(SqliteConnection c, SqliteTransaction tx, string name, Dictionary<string, long> cache)
    {
        var key = Text.SortKey(name);
        // An empty key becomes "unknown artist", which is in JunkArtistNames, so the name is also
        // replaced with "Unknown Artist" below.
        if (key.Length == 0) key = "unknown artist";

        // "Various" / "Various Artists" / "V.A." / compilation labels all merge
        // into one bucket.
        if (VariousAliases.Contains(key)) { name = "Various Artists"; key = "various artists"; }
        else if (JunkArtistNames.Contains(key)) { name = "Unknown Artist"; key = "unknown artist"; }
        else if (IsWatermarkArtist(name)) { name = "Various Artists"; key = "various artists"; }

        if (cache.TryGetValue(key, out var id)) return id;
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Upserts on artist_key, overwriting the display name with the latest spelling and marking
        // the artist present; RETURNING yields the id in both cases.
        cmd.CommandText = @"INSERT INTO artists(artist_key, name, sort_name, is_present) VALUES(@k, @n, @s, 1)
ON CONFLICT(artist_key) DO UPDATE SET is_present=1, name=excluded.name
RETURNING id;";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@n", name);
        cmd.Parameters.AddWithValue("@s", Text.SortKey(name));
        id = Convert.ToInt64(cmd.ExecuteScalar());
        cache[key] = id;
        return id;
    }

    // ---- data access ----
    private List<(long id, string path)> LoadRoots()
    {
        // Uses its own short-lived connection, opened before any scan work starts.
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, path FROM roots;";
        var list = new List<(long, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1)));
        return list;
    }

    private Dictionary<string, (long size, string mtime)> LoadExistingFiles()
    {
        // Paths are compared case-insensitively. A NULL size becomes 0 and a NULL mtime becomes
        // "", which never equals an "o" timestamp, so such files are always parsed again.
        var dict = new Dictionary<string, (long, string)>(StringComparer.OrdinalIgnoreCase);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path, size_bytes, last_write_utc FROM tracks;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (r.IsDBNull(0)) continue;
            dict[r.GetString(0)] = (r.IsDBNull(1) ? 0 : r.GetInt64(1), r.IsDBNull(2) ? "" : r.GetString(2));
        }
        return dict;
    }

    /// <summary>
    /// Lazy depth-first walk using an explicit stack, with no ordering. If a folder's subfolders
    /// cannot be listed, the folder is still checked for files; if its files cannot be listed, the
    /// folder is skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateAudioFiles(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] subs = Array.Empty<string>();
            try { subs = Directory.GetDirectories(dir); } catch { }
            foreach (var s in subs) stack.Push(s);

            string[] files = Array.Empty<string>();
            try { files = Directory.GetFiles(dir); } catch { continue; }
            foreach (var f in files)
            {
                if (AudioExt.Contains(Path.GetExtension(f))) yield return f;
            }
        }
    }

    /// <summary>
    /// Any exception counts as "does not exist", so that root is skipped with a warning.
    /// </summary>
    private static bool SafeDirExists(string path)
    {
        try { return Directory.Exists(path); } catch { return false; }
    }

    /// <summary>
    /// Ignores trailing separators and case: "D:\Music\" equals "d:\music".
    /// </summary>
    private static bool PathEquals(string a, string b) =>
        string.Equals(a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    // ---- helpers ----
    private static void Run(SqliteConnection c, SqliteTransaction? tx, string sql, params (string, object)[] ps)
    {
        // With a null tx the statement runs on its own, outside any explicit transaction.
        // Parameter values are typed as object, so DBNull.Value can be passed.
        using var cmd = c.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (k, v) in ps) cmd.Parameters.AddWithValue(k, v);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Non-numeric or overflowing text such as "99999999999" gives null.
    /// </summary>
    private static int? ParseInt(string s) => int.TryParse(s, out var v) ? v : null;
    private static int? ParseLeadingNum(string name)
    {
        var m = LeadingNum.Match(name);
        return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : null;
    }

    // Artist - Title from filename; returns (artist, title) or (null, fullTitle)
    private static (string? artist, string title) ParseFilename(string nameNoExt)
    {
        // Splits at the first " - " only: "Artist - Song - Live" gives ("Artist", "Song - Live"),
        // while "Song-Name" has no spaced dash and is not split.
        var dash = nameNoExt.IndexOf(" - ", StringComparison.Ordinal);
        if (dash > 0)
        {
            var artist = nameNoExt[..dash].Trim();
            var title = nameNoExt[(dash + 3)..].Trim();
            // If either side is blank after trimming, the whole name is treated as a title
            // instead.
            if (artist.Length > 0 && title.Length > 0) return (artist, title);
        }
        return (null, CleanFilename(nameNoExt));
    }

    /// <summary>
    /// Known extensions map to fixed labels; any other extension is uppercased without its dot, and
    /// an empty extension gives "".
    /// </summary>
    private static string CodecLabel(string ext) => ext.ToLowerInvariant() switch
    {
        ".flac" => "FLAC", ".mp3" => "MP3", ".wav" => "WAV", ".m4a" => "M4A", _ => ext.TrimStart('.').ToUpperInvariant()
    };
}
