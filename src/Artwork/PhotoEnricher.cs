/*
 * Runs a background job that finds and stores a photo for each artist that lacks one. Start checks
 * its preconditions in order: artwork enrichment has run, no scan is in progress, the shared gate
 * is free, and this enricher is idle. It then resets the Status counters, launches RunAsync on the
 * thread pool and returns at once. RunAsync resolves a Wikipedia title for each artist, downloads
 * the lead image and records it through the repository, updating Status as it goes. Cancel signals
 * the current run's token, and the task's finally block frees the gate and the running flag for
 * the next Start.
 */
using System.Net.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Cylevio.Server.Core;
using Cylevio.Server.Data;
using Cylevio.Server.Scanning;

namespace Cylevio.Server.Artwork;

/// <summary>
/// Artist photo phase of the artwork pipeline: MusicBrainz url-rels → Wikidata
/// → English Wikipedia title (or a Wikipedia search) → article lead image. Each
/// photo is downloaded into the artwork directory's "wikipedia" folder and the
/// artist row's photo is set.
/// </summary>
public sealed class PhotoEnricher
{
    private readonly LibraryRepository _repo;
    private readonly ScanService _scan;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ArtworkOptions _opts;
    private readonly EnrichmentGate _gate;
    private readonly ILogger<PhotoEnricher> _log;

    /// <summary>
    /// 0 when idle and 1 while a run is active, switched with Interlocked so that two concurrent
    /// Start calls cannot both win.
    /// </summary>
    private int _running;
    /// <summary>
    /// Token source of the active run, or null when idle; it is volatile because Cancel reads it
    /// from a different thread than the one that clears it.
    /// </summary>
    private volatile CancellationTokenSource? _cts;

    /// <summary>
    /// The same object is kept across runs, and Start resets its fields, so a caller holding a
    /// reference sees each new run.
    /// </summary>
    public PhotoEnrichStatus Status { get; } = new();

    public PhotoEnricher(LibraryRepository repo, ScanService scan,
        IHttpClientFactory httpFactory, ArtworkOptions opts,
        EnrichmentGate gate, ILogger<PhotoEnricher> log)
    {
        _repo = repo; _scan = scan; _httpFactory = httpFactory;
        _opts = opts; _gate = gate; _log = log;
    }

    /// <summary>
    /// These flags explain why the most recent Start returned false; each Start clears all three,
    /// and a refusal because a run is already active sets none.
    /// </summary>
    public bool BlockedByScan { get; private set; }
    public bool BlockedByOther { get; private set; }
    public bool BlockedNoArtwork { get; private set; }
    /// <summary>Artwork enrichment must have run first.</summary>
    public bool ArtworkReady() => _repo.GetMeta(MetaKeys.ArtworkEnrichedAt) is not null;

    /// <summary>
    /// When idle this does nothing; the catch covers a run whose finally disposed the source after
    /// _cts had been read.
    /// </summary>
    public void Cancel()
    {
        if (Volatile.Read(ref _running) == 0) return;
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The gate is entered before the running flag is claimed, and it is released again if the flag
    /// is already taken, so a losing call leaves the gate as it found it.
    /// </summary>
    public bool Start()
    {
        BlockedByScan = false; BlockedByOther = false; BlockedNoArtwork = false;
        if (!ArtworkReady())
        {
            BlockedNoArtwork = true; return false;
        }

        if (_scan.Status.State == ScanState.Scanning)
        {
            BlockedByScan = true; return false;
        }

        if (!_gate.TryEnter()) { BlockedByOther = true; return false; }
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        { _gate.Exit(); return false; }

        var cts = new CancellationTokenSource();
        _cts = cts;
        var s = Status;
        s.State = EnrichState.Running; s.StartedMs = Now(); s.FinishedMs = 0;
        s.Total = 0; s.Processed = 0; s.PhotosAdded = 0; s.NotFound = 0; s.Errors = 0; s.Current = null;

        // No token goes to Task.Run: the task always starts, so a cancel that comes before it does
        // still ends in the finally block, which frees the gate and the flag.
        _ = Task.Run(async () =>
        {
            try { await RunAsync(cts.Token); }
            catch (OperationCanceledException) { Status.State = EnrichState.Cancelled; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Photo enrichment failed");
                Status.State = EnrichState.Failed;
            }
            finally
            {
                // _cts is cleared before _running is released, so a Start that wins immediately
                // afterwards cannot have its new source overwritten with null; the old source is
                // disposed only at the end.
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
        // The folder is created on every run; CreateDirectory does nothing if it already exists.
        var wikiDir = Path.Combine(_opts.ArtworkDir, "wikipedia");
        Directory.CreateDirectory(wikiDir);
        var http = _httpFactory.CreateClient("artwork");
        var sources = new ArtworkSources(http, _opts, _log);

        var s = Status;
        // The list is read once, so artists that lose their photo during the run are not picked up
        // until the next run.
        var targets = _repo.GetArtistsMissingPhoto();
        s.Total = targets.Count;

        foreach (var ar in targets)
        {
            // Cancellation is checked between artists, and the token also goes to each network
            // call and file write.
            ct.ThrowIfCancellationRequested();
            s.Current = ar.Name;
            try
            {
                // The title comes first from the English Wikipedia link in the MusicBrainz
                // relations, then from Wikidata's enwiki entry for the QID, and last from a name
                // search, which is the only route for an artist with no MBID.
                string? title = null;
                if (ar.Mbid is not null)
                {
                    var (en, qid) = await sources.GetArtistWikiLinksAsync(ar.Mbid, ct);
                    title = en;
                    if (title is null && qid is not null)
                        title = await sources.GetWikidataEnwikiTitleAsync(qid, ct);
                }
                title ??= await sources.SearchWikipediaTitleAsync(ar.Name, ct);
                // Each miss counts both NotFound and Processed before continue skips the bottom
                // increment, so every artist is counted once.
                if (title is null) { s.NotFound++; s.Processed++; continue; }

                var imageUrl = await sources.GetWikipediaLeadImageUrlAsync(title, ct);
                if (imageUrl is null) { s.NotFound++; s.Processed++; continue; }

                var img = await sources.DownloadAsync(imageUrl, ct);
                if (img is null) { s.NotFound++; s.Processed++; continue; }

                // The name comes from the artist id and the downloaded extension, for example id
                // 42 with ".jpg" gives "artist-42.jpg"; WriteAllBytesAsync replaces any existing
                // file of that name.
                var path = Path.Combine(wikiDir, $"artist-{ar.Id}{img.Ext}");
                await File.WriteAllBytesAsync(path, img.Data, ct);
                // Spaces become underscores before escaping, so "The Beatles" gives
                // ".../wiki/The_Beatles" and "AC/DC" gives ".../wiki/AC%2FDC".
                var articleUrl = "https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(title.Replace(' ', '_'));
                _repo.SetArtistPhoto(ar.Id, path, ar.Mbid, "wikipedia", articleUrl);
                s.PhotosAdded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any failure other than cancellation is counted and logged at debug level, and
                // the loop continues with the next artist.
                s.Errors++;
                _log.LogDebug(ex, "Photo enrich failed: {Artist}", ar.Name);
            }
            s.Processed++;
        }

        s.Current = null;
        // Completed is set only when the loop finishes; Start's task handlers set Cancelled or
        // Failed.
        s.State = EnrichState.Completed;
        _log.LogInformation("Photo enrichment done: {Added} photos, {NotFound} not found, {Err} errors",
            s.PhotosAdded, s.NotFound, s.Errors);
    }

    /// <summary>
    /// Unix epoch milliseconds in UTC, used for StartedMs and FinishedMs.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
