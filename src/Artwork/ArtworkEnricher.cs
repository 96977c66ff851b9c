/*
 * Runs a background job that fills in missing album covers and artist images. Start refuses while
 * a scan runs, then takes the shared EnrichmentGate and this instance's running flag, resets
 * Status and launches RunAsync on the thread pool. The task's finally block releases the token
 * source, the flag and the gate whatever the outcome. RunAsync handles every album first and then
 * every artist, bumping the Status counters as it goes. It writes each image into the artwork
 * directory, records its path in the repository, and stamps the metadata key only when both loops
 * finish.
 */
using Microsoft.Extensions.Logging;
using Cylevio.Server.Core;
using Cylevio.Server.Data;
using Cylevio.Server.Scanning;

namespace Cylevio.Server.Artwork;

/// <summary>
/// "Find missing artwork": album covers from the Cover Art Archive (release found by name on
/// MusicBrainz, else by AcoustID fingerprint), then artist backdrops and logos from fanart.tv.
/// Images are saved under the artwork directory. When a run completes it stamps
/// MetaKeys.ArtworkEnrichedAt, which the photo pass waits for.
/// </summary>
public sealed class ArtworkEnricher
{
    private readonly LibraryRepository _repo;
    private readonly ScanService _scan;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ArtworkOptions _opts;
    private readonly EnrichmentGate _gate;
    private readonly ILogger<ArtworkEnricher> _log;

    /// <summary>
    /// 1 while a run is in progress and 0 otherwise; it only changes through Interlocked, so two
    /// overlapping Start calls cannot both win.
    /// </summary>
    private int _running;
    /// <summary>
    /// The current run's token source. Start sets it and the run's finally clears it before
    /// disposing it; it is volatile so that Cancel on another thread reads the latest value.
    /// </summary>
    private volatile CancellationTokenSource? _cts;

    public ArtworkEnrichStatus Status { get; } = new();

    public ArtworkEnricher(LibraryRepository repo, ScanService scan,
        IHttpClientFactory httpFactory, ArtworkOptions opts,
        EnrichmentGate gate, ILogger<ArtworkEnricher> log)
    {
        _repo = repo; _scan = scan; _httpFactory = httpFactory;
        _opts = opts; _gate = gate; _log = log;
    }

    /// <summary>
    /// These explain why the last Start returned false. Both are cleared at the top of every Start
    /// call.
    /// </summary>
    public bool BlockedByScan { get; private set; }
    public bool BlockedByOther { get; private set; }

    public void Cancel()
    {
        // With no active run there is nothing to cancel. A run that finishes at the same moment
        // may dispose the source between the read and Cancel, and the catch absorbs that.
        if (Volatile.Read(ref _running) == 0) return;
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public bool Start()
    {
        BlockedByScan = false; BlockedByOther = false;
        if (_scan.Status.State == ScanState.Scanning) { BlockedByScan = true; return false; }
        // The gate is shared with the tag and photo passes, so at most one enrichment job runs.
        if (!_gate.TryEnter()) { BlockedByOther = true; return false; }
        // Second guard, against two runs of this enricher. On failure the gate just taken is
        // handed back so the other passes are not locked out.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        { _gate.Exit(); return false; }

        var cts = new CancellationTokenSource();
        _cts = cts;
        var s = Status;
        // Status is reset before the task starts, so a poller sees Running with zero counts at
        // once rather than the previous run's numbers.
        s.State = EnrichState.Running; s.StartedMs = Now(); s.FinishedMs = 0;
        s.Total = 0; s.Processed = 0; s.Found = 0; s.NotFound = 0; s.Errors = 0;
        s.Current = null; s.Phase = null;

        // Start returns true at once without awaiting the task; the outcome shows only in
        // Status.State as Completed, Cancelled or Failed.
        _ = Task.Run(async () =>
        {
            try { await RunAsync(cts.Token); }
            catch (OperationCanceledException) { Status.State = EnrichState.Cancelled; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Artwork enrichment failed");
                Status.State = EnrichState.Failed;
            }
            finally
            {
                // The token source is detached before the flag and the gate are released, and it
                // is disposed last; once the gate is free, a new Start can begin.
                Status.FinishedMs = Now();
                _cts = null;
                Interlocked.Exchange(ref _running, 0);
                _gate.Exit();
                cts.Dispose();
            }
        });
        return true;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var coverDir = Path.Combine(_opts.ArtworkDir, "covers");
        var artistDir = Path.Combine(_opts.ArtworkDir, "artists");
        Directory.CreateDirectory(coverDir);
        Directory.CreateDirectory(artistDir);
        var sources = new ArtworkSources(_httpFactory.CreateClient("artwork"), _opts, _log);
        var s = Status;

        // Both lists are read once up front, so Total stays fixed for the whole run.
        var albums = _repo.GetAlbumsMissingCover();
        var artists = _repo.GetArtistsMissingArt();
        s.Total = albums.Count + artists.Count;

        s.Phase = "covers";
        foreach (var al in albums)
        {
            // An OperationCanceledException thrown here reaches the task, which marks the run
            // Cancelled; the ArtworkEnrichedAt stamp is then never written.
            ct.ThrowIfCancellationRequested();
            s.Current = al.ArtistName + " — " + al.Title;
            try
            {
                // The name search comes first. Fingerprinting the album's track is the fallback,
                // and it is only tried when the album has a track path.
                var rel = await sources.FindReleaseAsync(al.ArtistName, al.Title, ct);
                if (rel is null && al.TrackPath is not null)
                    rel = await sources.FingerprintAsync(al.TrackPath, ct);
                var img = rel is null ? null : await sources.FetchCoverAsync(rel.ReleaseMbid, rel.ReleaseGroupMbid, ct);
                // Processed is bumped here because continue skips the increment at the bottom of
                // the loop.
                if (rel is null || img is null) { s.NotFound++; s.Processed++; continue; }

                // The file name is built from the album id and the image's own extension. For
                // example, album 42 with an Ext of ".jpg" gives covers/album-42.jpg, which a later
                // run overwrites.
                var path = Path.Combine(coverDir, $"album-{al.Id}{img.Ext}");
                await File.WriteAllBytesAsync(path, img.Data, ct);
                _repo.SetAlbumCover(al.Id, path, rel.ReleaseGroupMbid);
                // The MBID is stored only if the artist has none yet. The artist list for this run
                // was read before this loop, so the artist phase still does its own lookup for
                // that artist.
                if (rel.ArtistMbid is not null) _repo.SetArtistMbidIfMissing(al.ArtistId, rel.ArtistMbid);
                s.Found++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other failure costs only this album: it is counted as an error, logged at
                // debug level, and the loop moves on.
                s.Errors++;
                _log.LogDebug(ex, "Cover enrich failed: {Album}", al.Title);
            }
            s.Processed++;
        }

        s.Phase = "artists";
        foreach (var ar in artists)
        {
            ct.ThrowIfCancellationRequested();
            s.Current = ar.Name;
            try
            {
                // An MBID already stored is used as it is; otherwise one is searched for by name.
                var mbid = ar.Mbid ?? await sources.FindArtistMbidAsync(ar.Name, ct);
                if (mbid is null) { s.NotFound++; s.Processed++; continue; }
                // Kept even when fanart.tv has nothing: the photo and tag passes look it up by MBID.
                if (ar.Mbid is null) _repo.SetArtistMbidIfMissing(ar.Id, mbid);
                var art = await sources.FetchFanartAsync(mbid, ct);
                if (art is null) { s.NotFound++; s.Processed++; continue; }

                // A thumb is only taken where the artist has none, so the folder's own picture stays.
                var hasThumb = _repo.GetArtistAssetPath(ar.Id, "thumb") is not null;
                // SaveAsync gives null when fanart.tv offered no URL for that kind of image or the
                // download failed.
                var backdrop = await SaveAsync(sources, art.BackdropUrl, artistDir, $"artist-{ar.Id}-backdrop", ct);
                var logo = await SaveAsync(sources, art.LogoUrl, artistDir, $"artist-{ar.Id}-logo", ct);
                var thumb = hasThumb ? null : await SaveAsync(sources, art.ThumbUrl, artistDir, $"artist-{ar.Id}-thumb", ct);
                // This is called even when all three paths are null; such an artist counts as not
                // found rather than found.
                _repo.SetArtistArt(ar.Id, thumb, backdrop, logo, mbid);
                if (backdrop is null && logo is null && thumb is null) s.NotFound++;
                else s.Found++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                s.Errors++;
                _log.LogDebug(ex, "Artist art enrich failed: {Artist}", ar.Name);
            }
            s.Processed++;
        }

        // This is reached only when both loops complete, so a cancelled or failed run leaves the
        // key unchanged.
        _repo.SetMeta(MetaKeys.ArtworkEnrichedAt, Now().ToString());
        s.Current = null;
        s.State = EnrichState.Completed;
        _log.LogInformation("Artwork enrichment done: {Found} found, {NotFound} not found, {Err} errors",
            s.Found, s.NotFound, s.Errors);
    }

    /// <summary>
    /// Returns the saved path, or null for a missing URL or an empty download. The file name is the
    /// given name plus the extension the downloaded image reports.
    /// </summary>
    private static async Task<string?> SaveAsync(ArtworkSources sources, string? url, string dir, string name, CancellationToken ct)
    {
        if (url is null) return null;
        var img = await sources.DownloadAsync(url, ct);
        if (img is null) return null;
        var path = Path.Combine(dir, name + img.Ext);
        await File.WriteAllBytesAsync(path, img.Data, ct);
        return path;
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
