/*
 * Runs a background job in two phases that looks up MusicBrainz data and saves classification and
 * genre tags, first for artists and then for albums. Start refuses while a scan is running or
 * while the shared EnrichmentGate is held. Unlike the photo job, it needs no prior artwork run. It
 * then resets Status and runs RunAsync on a thread-pool task whose finally block releases the gate
 * and the running flag. RunAsync loads both work lists at the start, reports the active loop
 * through Status.Phase, and keeps a per-run cache of member genders so that each shared member is
 * queried only once.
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
/// Per-artist/album steering tags pass. For every artist not yet checked:
/// MusicBrainz artist info → coarse kind (Solo/Group), vocal gender, official
/// MB genre tags. For every album not yet checked: release-group info → genre
/// tags, and the year is filled when our own tags lack one. Everything is
/// cached in the DB so it never repeats; re-runs only do new work.
/// </summary>
public sealed class TagEnricher
{
    private readonly LibraryRepository _repo;
    private readonly ScanService _scan;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ArtworkOptions _opts;
    private readonly EnrichmentGate _gate;
    private readonly ILogger<TagEnricher> _log;

    /// <summary>
    /// 0 when idle and 1 while a run is active, claimed with CompareExchange so that only one run
    /// can exist at a time.
    /// </summary>
    private int _running;
    /// <summary>
    /// Token source of the active run, or null when idle; it is volatile because Cancel reads it
    /// from another thread.
    /// </summary>
    private volatile CancellationTokenSource? _cts;

    /// <summary>
    /// The same object is reused across runs; Start resets every counter, Phase and Current rather
    /// than creating a new one.
    /// </summary>
    public TagEnrichStatus Status { get; } = new();

    public TagEnricher(LibraryRepository repo, ScanService scan,
        IHttpClientFactory httpFactory, ArtworkOptions opts,
        EnrichmentGate gate, ILogger<TagEnricher> log)
    {
        _repo = repo; _scan = scan; _httpFactory = httpFactory;
        _opts = opts; _gate = gate; _log = log;
    }

    /// <summary>
    /// These flags are set by the most recent refused Start; a refusal because a run is already
    /// active sets neither.
    /// </summary>
    public bool BlockedByScan { get; private set; }
    public bool BlockedByOther { get; private set; }

    /// <summary>
    /// When idle this does nothing; the catch covers a source that the run's finally disposed after
    /// _cts was read.
    /// </summary>
    public void Cancel()
    {
        if (Volatile.Read(ref _running) == 0) return;
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public bool Start()
    {
        BlockedByScan = false; BlockedByOther = false;
        if (_scan.Status.State == ScanState.Scanning) { BlockedByScan = true; return false; }
        // If the gate is free but a run is already flagged, the gate is exited again so this
        // failed call does not keep it held.
        if (!_gate.TryEnter()) { BlockedByOther = true; return false; }
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        { _gate.Exit(); return false; }

        var cts = new CancellationTokenSource();
        _cts = cts;
        var s = Status;
        s.State = EnrichState.Running; s.StartedMs = Now(); s.FinishedMs = 0;
        s.Total = 0; s.Processed = 0; s.GenresAdded = 0; s.Classified = 0;
        s.YearsAdded = 0; s.NotFound = 0; s.Errors = 0; s.Current = null; s.Phase = null;

        // No token is passed to Task.Run, so the task always starts and its finally block always
        // releases the gate and flag, even after an early Cancel.
        _ = Task.Run(async () =>
        {
            try { await RunAsync(cts.Token); }
            catch (OperationCanceledException) { Status.State = EnrichState.Cancelled; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Tag enrichment failed");
                Status.State = EnrichState.Failed;
            }
            finally
            {
                Status.FinishedMs = Now();
                // _cts is nulled before _running is cleared, so a Start that wins immediately
                // afterwards keeps its new source; disposal comes last.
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
        var http = _httpFactory.CreateClient("artwork");
        var sources = new ArtworkSources(http, _opts, _log);
        var s = Status;

        // Both lists are read before any work starts, and Total covers both, for example 30
        // artists and 20 albums give a Total of 50.
        var artists = _repo.GetArtistsToTag();
        var albums = _repo.GetAlbumsToTag();
        s.Total = artists.Count + albums.Count;

        // Group gender vote cache (one query per distinct member MBID)
        var memberGender = new Dictionary<string, string?>();

        s.Phase = "artists";
        foreach (var ar in artists)
        {
            ct.ThrowIfCancellationRequested();
            s.Current = ar.Name;
            try
            {
                // Resolve the MBID first if the tag scan never matched it
                var mbid = ar.Mbid ?? await sources.FindArtistMbidAsync(ar.Name, ct);
                // An artist with no MBID from either route is counted as NotFound and skipped,
                // with no tags saved and no checked mark set.
                if (mbid is null) { s.NotFound++; s.Processed++; continue; }

                var info = await sources.GetArtistInfoAsync(mbid, ct);
                if (info is null) { s.NotFound++; s.Processed++; continue; }

                // Groups, orchestras and choirs get a gender derived from their members; every
                // other type uses its own gender field.
                var kind = KindOf(info.Type);
                string? gender;
                if (info.Type is "Group" or "Orchestra" or "Choir")
                    gender = await GroupGenderAsync(sources, info, memberGender, ct);
                else
                    gender = GenderWord(info.Gender);

                // The list holds at most one kind tag, at most one gender tag and up to six
                // genres, each genre scored by its MusicBrainz count.
                var tags = new List<EntityTag>();
                if (kind is not null)
                    tags.Add(new EntityTag { Type = TagType.Kind, Value = kind });
                if (gender is not null)
                    tags.Add(new EntityTag { Type = TagType.Gender, Value = gender });
                foreach (var g in info.Genres.Take(6))
                    tags.Add(new EntityTag { Type = TagType.Genre, Value = g.Name, Score = g.Count });

                _repo.SaveEntityTags("artist", ar.Id, tags);
                // The resolved MBID is stored here, including one that was just found by the name
                // search.
                _repo.SetArtistTagsChecked(ar.Id, mbid);
                // Classified counts artists that got a kind or a gender; for example Solo plus
                // Male plus three genres adds 1 to Classified and 3 to GenresAdded.
                if (kind is not null || gender is not null) s.Classified++;
                s.GenresAdded += tags.Count(t => t.Type == TagType.Genre);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                s.Errors++;
                _log.LogDebug(ex, "Artist tag enrich failed: {Artist}", ar.Name);
            }
            s.Processed++;
        }

        // Albums are handled only after all artists, and Processed keeps counting toward the
        // combined Total.
        s.Phase = "albums";
        foreach (var al in albums)
        {
            ct.ThrowIfCancellationRequested();
            s.Current = al.ArtistName + " — " + al.Title;
            try
            {
                // The release group is always looked up by artist name and title; no stored album
                // MBID is used.
                var rgMbid = await sources.FindReleaseGroupMbidAsync(al.ArtistName, al.Title, ct);
                if (rgMbid is null) { s.NotFound++; s.Processed++; continue; }

                var info = await sources.GetReleaseGroupInfoAsync(rgMbid, ct);
                if (info is null) { s.NotFound++; s.Processed++; continue; }

                var tags = info.Genres.Take(6).Select(g => new EntityTag
                {
                    Type = TagType.Genre,
                    Value = g.Name,
                    Score = g.Count
                }).ToList();

                _repo.SaveEntityTags("album", al.Id, tags);
                // The MusicBrainz year is always passed here, but YearsAdded counts only albums
                // that had no year of their own and received one.
                _repo.SetAlbumTagsChecked(al.Id, info.Year, rgMbid);
                s.GenresAdded += tags.Count;
                if (al.Year is null && info.Year is not null) s.YearsAdded++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                s.Errors++;
                // Other failures are counted and logged at debug level, and the loop moves on to
                // the next album.
                _log.LogDebug(ex, "Album tag enrich failed: {Album}", al.Title);
            }
            s.Processed++;
        }

        s.Current = null;
        // Completed is reached only after both loops finish; cancellation or a failure is recorded
        // by Start's task handlers.
        s.State = EnrichState.Completed;
        _log.LogInformation(
            "Tag enrichment done: {Genres} genre tags, {Classified} artists classified, {Years} years filled, {NotFound} not found, {Err} errors",
            s.GenresAdded, s.Classified, s.YearsAdded, s.NotFound, s.Errors);
    }

    /// <summary>Gender of a group from its members: "Mixed" when genders disagree, else the common word.</summary>
    private static async Task<string?> GroupGenderAsync(ArtworkSources sources, MbArtistInfo info,
        Dictionary<string, string?> cache, CancellationToken ct)
    {
        var found = new HashSet<string>();
        // At most twelve distinct members are checked, which bounds the lookups for large
        // orchestras or choirs.
        foreach (var m in info.MemberMbids.Distinct().Take(12))
        {
            ct.ThrowIfCancellationRequested();
            // The cache is shared across every group in the run, so a member who belongs to
            // several groups is fetched once.
            if (!cache.TryGetValue(m, out var g))
            {
                g = GenderWord(await sources.GetArtistGenderAsync(m, ct));
                cache[m] = g;
            }
            if (g is not null) found.Add(g);
        }
        // For example, {Male, Female} gives "Mixed", {Female} gives "Female", and a group with no
        // known member genders gives null.
        return found.Count == 0 ? null : found.Count > 1 ? "Mixed" : found.First();
    }

    /// <summary>
    /// Any other type, or a null type, gives no kind tag.
    /// </summary>
    private static string? KindOf(string? type) => type switch
    {
        "Person" or "Character" => "Solo",
        "Group" or "Orchestra" or "Choir" => "Group",
        _ => null
    };

    /// <summary>
    /// The match is case-insensitive, so "MALE" gives "Male"; any other value, or null, gives null.
    /// </summary>
    private static string? GenderWord(string? g) => g?.ToLowerInvariant() switch
    {
        "male" => "Male",
        "female" => "Female",
        _ => null
    };

    /// <summary>
    /// Unix epoch milliseconds in UTC, used for StartedMs and FinishedMs.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
