/*
 * Fetches music metadata and images from MusicBrainz, Wikidata, Wikipedia, the Cover Art Archive,
 * fanart.tv and AcoustID, and turns the JSON replies into small result records. MusicBrainz,
 * Wikipedia/Wikidata and AcoustID each have their own Throttle instance that spaces out calls to
 * that service. MusicBrainz requests all pass through MbJsonAsync, which does its own gating and
 * retries once after a 503. The public Wikipedia and Wikidata methods gate before calling
 * WikiJsonAsync. Image downloads and fanart.tv calls are not throttled. Errors other than
 * cancellation are logged at debug level and become null, and the MBIDs, Q-ids and titles returned
 * by the search methods are the inputs the lookup and fetch methods take.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Cylevio.Server.Core;
using System.Text.RegularExpressions;

namespace Cylevio.Server.Artwork;

/// <summary>
/// Outbound HTTP to the metadata + artwork providers. Throttled per service with bounded
/// timeouts; failures degrade to null so enrichment continues with what it has.
/// </summary>
public sealed class ArtworkSources
{
    /// <summary>
    /// Serializes callers for one service and keeps at least _minMs between the moments successive
    /// callers are let through.
    /// </summary>
    private sealed class Throttle
    {
        /// <summary>
        /// Minimum spacing in milliseconds between releases, derived from the requested rate.
        /// </summary>
        private readonly int _minMs;
        /// <summary>
        /// Allows one holder at a time, so a caller that is sleeping inside GateAsync makes every
        /// later caller queue behind it.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        /// <summary>
        /// Starts far in the past so the first call never waits, because TickCount64 is never
        /// negative.
        /// </summary>
        private long _lastMs = -100_000;

        /// <summary>
        /// The result is rounded up so the rate is never exceeded, e.g. 3.0 per second gives
        /// ceil(333.3) = 334 ms and 5.0 gives 200 ms.
        /// </summary>
        public Throttle(double perSecond) => _minMs = (int)Math.Ceiling(1000 / perSecond);

        public async Task GateAsync(CancellationToken ct)
        {
            // If cancellation hits while waiting here, the exception is thrown before the try, so
            // the semaphore is not released for a slot that was never taken.
            await _gate.WaitAsync(ct);
            try
            {
                // For example, with _minMs 1000, a last release at tick 5000 and now 5300, the
                // wait is 700 ms; at tick 6200 it is negative and no delay happens.
                var wait = _minMs - (Environment.TickCount64 - _lastMs);
                if (wait > 0)
                {
                    await Task.Delay((int)wait, ct);
                }

                // Stamped after the delay, so spacing is measured between releases and not between
                // request completions; a cancelled delay skips this and leaves the previous stamp.
                _lastMs = Environment.TickCount64;
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    private readonly HttpClient _http;
    private readonly ArtworkOptions _opts;
    private readonly ILogger _log;
    /// <summary>
    /// MusicBrainz gets 1 request per second (1000 ms spacing).
    /// </summary>
    private readonly Throttle _mb = new(1.0);
    /// <summary>
    /// AcoustID gets 3 per second (334 ms spacing).
    /// </summary>
    private readonly Throttle _acoustid = new(3.0);
    /// <summary>
    /// Both Wikipedia and Wikidata calls share this 5 per second gate (200 ms spacing).
    /// </summary>
    private readonly Throttle _wiki = new(5.0);

    public ArtworkSources(HttpClient http, ArtworkOptions opts, ILogger log)
    {
        _http = http;
        _opts = opts;
        _log = log;
    }

    /// <summary>MusicBrainz release-search by artist + album. Best-effort match.</summary>
    public async Task<MbRelease?> FindReleaseAsync(string artist, string album,
        CancellationToken ct)
    {
        // Each name is cleaned of query metacharacters, wrapped as a quoted phrase, and the whole
        // query is then URL-escaped.
        var query = Uri.EscapeDataString(
            $"artist:\"{Clean(artist)}\" AND release:\"{Clean(album)}\"");
        // limit=1 means only the top-ranked search hit is ever considered.
        var url = $"https://musicbrainz.org/ws/2/release/?query={query}&fmt=json&limit=1";
        using var doc = await MbJsonAsync(url, ct);
        if (doc == null)
        {
            return null;
        }

        // A missing or empty releases array means no match.
        if (!doc.RootElement.TryGetProperty("releases", out var releases)
            || releases.GetArrayLength() == 0)
        {
            return null;
        }

        var rel = releases[0];
        // Prop yields null for a missing or non-string id, so any of the three MBIDs in the result
        // can be null.
        var relMbid = Prop(rel, "id");
        var rgMbid = rel.TryGetProperty("release-group", out var rg) ? Prop(rg, "id") : null;
        string? artistMbid = null;
        // Only the first artist credit is used, so for a release credited to several artists only
        // the first one's MBID is kept.
        if (rel.TryGetProperty("artist-credit", out var credit) && credit.GetArrayLength() > 0
            && credit[0].TryGetProperty("artist", out var a))
        {
            artistMbid = Prop(a, "id");
        }

        return new MbRelease(relMbid, rgMbid, artistMbid);
    }

    /// <summary>MusicBrainz artist search by exact name. Best-effort; null on no match.</summary>
    public async Task<string?> FindArtistMbidAsync(string name, CancellationToken ct)
    {
        // Same cleaning and quoting as the release search, then only the top hit is taken.
        var query = Uri.EscapeDataString($"artist:\"{Clean(name)}\"");
        var url = $"https://musicbrainz.org/ws/2/artist/?query={query}&fmt=json&limit=1";
        using var doc = await MbJsonAsync(url, ct);
        if (doc == null)
        {
            return null;
        }

        return doc.RootElement.TryGetProperty("artists", out var artists)
            && artists.GetArrayLength() > 0
            ? Prop(artists[0], "id")
            : null;
    }

    /// <summary>Artist genres + band members (with MB artist MBIDs for cross-linking).</summary>
    public async Task<MbArtistInfo?> GetArtistInfoAsync(string mbid, CancellationToken ct)
    {
        using var doc = await MbJsonAsync(
            $"https://musicbrainz.org/ws/2/artist/{mbid}?inc=genres+tags+artist-rels&fmt=json", ct);
        if (doc == null)
        {
            return null;
        }

        var root = doc.RootElement;
        var members = new List<string>();
        // Only relations of the exact type string "member of band" that carry an artist with a
        // string id are collected, in response order.
        if (root.TryGetProperty("relations", out var rels) && rels.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rels.EnumerateArray())
            {
                if (Prop(r, "type") != "member of band")
                {
                    continue;
                }

                if (r.TryGetProperty("artist", out var a) && Prop(a, "id") is { } id)
                {
                    members.Add(id);
                }
            }
        }

        // Type and gender come straight from the root as strings and are null when absent.
        return new MbArtistInfo(Prop(root, "type"), Prop(root, "gender"),
            ParseGenres(root), members);
    }

    /// <summary>Single-field compat path; prefer GetArtistInfoAsync.</summary>
    public async Task<string?> GetArtistGenderAsync(string mbid, CancellationToken ct)
    {
        using var doc = await MbJsonAsync(
            $"https://musicbrainz.org/ws/2/artist/{mbid}?fmt=json", ct);
        return doc == null ? null : Prop(doc.RootElement, "gender");
    }

    /// <summary>Release-group MBID by artist + album name, for the group-only entry point.</summary>
    public async Task<string?> FindReleaseGroupMbidAsync(
        string artist, string album, CancellationToken ct)
    {
        // Searches the release-group index with the releasegroup field, unlike FindReleaseAsync,
        // which uses the release field.
        var query = Uri.EscapeDataString(
            $"artist:\"{Clean(artist)}\" AND releasegroup:\"{Clean(album)}\"");
        using var doc = await MbJsonAsync(
            $"https://musicbrainz.org/ws/2/release-group/?query={query}&fmt=json&limit=1", ct);
        if (doc == null)
        {
            return null;
        }

        return doc.RootElement.TryGetProperty("release-groups", out var groups)
            && groups.GetArrayLength() > 0
            ? Prop(groups[0], "id")
            : null;
    }

    /// <summary>Album genres (with votes) + first-release year for a release-group MBID.</summary>
    public async Task<MbReleaseGroupInfo?> GetReleaseGroupInfoAsync(
        string mbid, CancellationToken ct)
    {
        using var doc = await MbJsonAsync(
            $"https://musicbrainz.org/ws/2/release-group/{mbid}?inc=genres+tags&fmt=json", ct);
        if (doc == null)
        {
            return null;
        }

        var root = doc.RootElement;
        int? year = null;
        var frd = Prop(root, "first-release-date");  // YYYY, YYYY-MM, or YYYY-MM-DD
        // Only the first four characters are parsed, so "1997-05-21", "1997-05" and "1997" all
        // give 1997; a shorter string, a non-numeric prefix or year 0 leaves year null.
        if (frd != null && frd.Length >= 4
            && int.TryParse(frd.AsSpan(0, 4), out var y) && y > 0)
        {
            year = y;
        }

        return new MbReleaseGroupInfo(ParseGenres(root), year);
    }

    /// <summary>
    /// Builds the genre list from the "genres" array and sorts it most-voted first; entries with a
    /// blank name are dropped.
    /// </summary>
    private static List<MbGenre> ParseGenres(JsonElement root)
    {
        var raw = new List<MbGenre>();
        if (root.TryGetProperty("genres", out var genres)
            && genres.ValueKind == JsonValueKind.Array)
        {
            foreach (var g in genres.EnumerateArray())
            {
                var name = Prop(g, "name");
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // A missing or non-numeric count becomes 0, which sorts such genres last.
                var count = g.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number
                    ? c.GetInt32()
                    : 0;
                raw.Add(new MbGenre(name, count));
            }
        }

        // OrderByDescending is a stable sort, so genres with equal counts keep the order the
        // response listed them in.
        return raw.OrderByDescending(g => g.Count).ToList();
    }

    /// <summary>MB url-rels for an artist → Wikipedia/Wikidata links. Either may be null.</summary>
    public async Task<(string? WikiTitle, string? Qid)> GetArtistWikiLinksAsync(
        string mbid, CancellationToken ct)
    {
        using var doc = await MbJsonAsync(
            $"https://musicbrainz.org/ws/2/artist/{mbid}?inc=url-rels&fmt=json", ct);
        if (doc == null)
        {
            return (null, null);
        }

        string? wikiTitle = null;
        string? qid = null;
        // A single pass over the URL relations fills both values, and each keeps the first match
        // it finds.
        if (doc.RootElement.TryGetProperty("relations", out var rels)
            && rels.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in rels.EnumerateArray())
            {
                if (!r.TryGetProperty("url", out var u) || Prop(u, "resource") is not { } res)
                {
                    continue;
                }

                // This matches any language subdomain, so the title can come from a non-English
                // Wikipedia.
                var wi = res.IndexOf("wikipedia.org/wiki/", StringComparison.OrdinalIgnoreCase);
                if (wikiTitle == null && wi >= 0)
                {
                    // Takes everything after the marker and percent-decodes it, e.g.
                    // ".../wikipedia.org/wiki/Foo%20Fighters" gives "Foo Fighters".
                    wikiTitle = Uri.UnescapeDataString(res[(wi + "wikipedia.org/wiki/".Length)..]);
                }

                if (qid == null)
                {
                    var m = Regex.Match(res, @"wikidata\.org/wiki/(Q\d+)");
                    if (m.Success)
                    {
                        qid = m.Groups[1].Value;
                    }
                }
            }
        }

        return (wikiTitle, qid);
    }

    /// <summary>Wikidata Q-id → English Wikipedia page title.</summary>
    public async Task<string?> GetWikidataEnwikiTitleAsync(string qid, CancellationToken ct)
    {
        // Gated here and not inside WikiJsonAsync, so each public Wiki method is responsible for
        // its own throttling.
        await _wiki.GateAsync(ct);
        using var doc = await WikiJsonAsync(
            $"https://www.wikidata.org/w/api.php?action=wbgetentities&ids={qid}&props=sitelinks&sitefilter=enwiki&format=json", ct);
        if (doc == null)
        {
            return null;
        }

        // Follows entities, then the entry keyed by the same Q-id, then sitelinks, then enwiki,
        // then title; any missing step yields null.
        return doc.RootElement.TryGetProperty("entities", out var ents)
            && ents.TryGetProperty(qid, out var ent)
            && ent.TryGetProperty("sitelinks", out var links)
            && links.TryGetProperty("enwiki", out var sl)
            ? Prop(sl, "title")
            : null;
    }

    /// <summary>Full-text Wikipedia search (namespace 0 only); best-match title or null.</summary>
    public async Task<string?> SearchWikipediaTitleAsync(string query, CancellationToken ct)
    {
        await _wiki.GateAsync(ct);
        var q = Uri.EscapeDataString(query);
        // srlimit=1 and srnamespace=0 return at most one article-space hit, which is the title
        // returned.
        using var doc = await WikiJsonAsync(
            $"https://en.wikipedia.org/w/api.php?action=query&list=search&srsearch={q}&srlimit=1&srnamespace=0&format=json", ct);
        if (doc == null)
        {
            return null;
        }

        return doc.RootElement.TryGetProperty("query", out var queryObj)
            && queryObj.TryGetProperty("search", out var results)
            && results.GetArrayLength() > 0
            ? Prop(results[0], "title")
            : null;
    }

    /// <summary>Wikipedia REST summary → original image URL, fallback to thumbnail. Null if stub/disambig.</summary>
    public async Task<string?> GetWikipediaLeadImageUrlAsync(string title, CancellationToken ct)
    {
        await _wiki.GateAsync(ct);
        using var doc = await WikiJsonAsync(
            $"https://en.wikipedia.org/api/rest_v1/page/summary/{Uri.EscapeDataString(title)}", ct);
        if (doc == null)
        {
            return null;
        }

        var root = doc.RootElement;
        // Disambiguation pages carry no lead image for the subject, so they are rejected before
        // any image is read.
        if (Prop(root, "type") == "disambiguation")
        {
            return null;
        }

        // The original image is used only when its width is known and from 1 to 1600 pixels; e.g.
        // a 3000-pixel original or one with no width falls through to the thumbnail.
        if (root.TryGetProperty("originalimage", out var orig) && Prop(orig, "source") is { } src)
        {
            var width = orig.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number
                ? w.GetInt32()
                : 0;
            if (width > 0 && width <= 1600)
            {
                return src;
            }
        }

        // Returns the thumbnail source, or null when there is no thumbnail.
        return root.TryGetProperty("thumbnail", out var thumb) ? Prop(thumb, "source") : null;
    }

    /// <summary>
    /// The caller owns and disposes the returned JsonDocument; the response can be disposed here
    /// because ParseAsync has read the whole stream before returning.
    /// </summary>
    private async Task<JsonDocument?> WikiJsonAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            return await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller's token still stops the whole operation,
            // while every other exception becomes null.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Wiki call failed: {Url}", url);
            return null;
        }
    }

    /// <summary>
    /// Makes at most two attempts, each passing through the MusicBrainz gate, so a retry is spaced
    /// by the 2 s delay plus the gate's 1 s minimum.
    /// </summary>
    private async Task<JsonDocument?> MbJsonAsync(string url, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 2; attempt++)
        {
            await _mb.GateAsync(ct);
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                using var resp = await _http.SendAsync(req, ct);
                // MB uses 503 for throttling: back off and retry once
                if (resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                {
                    await Task.Delay(2000, ct);
                    // After a second 503 the loop ends and the method returns null.
                    continue;
                }

                if (!resp.IsSuccessStatusCode)
                {
                    // Any other non-success status returns null right away with no retry.
                    return null;
                }

                var stream = await resp.Content.ReadAsStreamAsync(ct);
                return await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "MusicBrainz call failed: {Url}", url);
                return null;
            }
        }

        return null;
    }

    /// <summary>Prefer the release's Cover Art Archive front; fall back to the group's.</summary>
    public async Task<FetchedImage?> FetchCoverAsync(
        string? releaseMbid, string? rgMbid, CancellationToken ct)
    {
        // Each step uses the 500-pixel front image; the release-group image is tried only when
        // there is no release MBID or the release image download yields null.
        if (releaseMbid != null)
        {
            var img = await DownloadAsync(
                $"https://coverartarchive.org/release/{releaseMbid}/front-500", ct);
            if (img != null)
            {
                return img;
            }
        }

        if (rgMbid != null)
        {
            return await DownloadAsync(
                $"https://coverartarchive.org/release-group/{rgMbid}/front-500", ct);
        }

        // Reached only when both MBIDs are null.
        return null;
    }

    public async Task<FanartArt?> FetchFanartAsync(string artistMbid, CancellationToken ct)
    {
        // Without a configured key no request is made.
        if (string.IsNullOrWhiteSpace(_opts.FanartTvKey))
        {
            return null;
        }

        try
        {
            var url = $"https://webservice.fanart.tv/v3/music/{artistMbid}?api_key={_opts.FanartTvKey}";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            var root = doc.RootElement;
            // Each field is the url of the first entry in its array; the logo prefers the HD
            // variant and falls back to the plain one. The record is built even when all three are
            // null.
            return new FanartArt(
                FirstUrl(root, "artistbackground"),
                FirstUrl(root, "hdmusiclogo") ?? FirstUrl(root, "musiclogo"),
                FirstUrl(root, "artistthumb"));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "fanart.tv call failed for {Mbid}", artistMbid);
            return null;
        }
    }

    public async Task<FetchedImage?> DownloadAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // An empty body is treated as no image.
            if (bytes.Length == 0)
            {
                return null;
            }

            // The file extension comes from the Content-Type: PNG and WebP map to their own
            // extensions, and anything else, including a missing header, becomes ".jpg".
            var ext = resp.Content.Headers.ContentType?.MediaType switch
            {
                "image/png" => ".png",
                "image/webp" => ".webp",
                _ => ".jpg"
            };
            return new FetchedImage(bytes, ext);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Image download failed: {Url}", url);
            return null;
        }
    }

    /// <summary>Chromaprint + AcoustID lookup. Needs a configured AcoustID key and fpcalc; otherwise null.</summary>
    public async Task<MbRelease?> FingerprintAsync(string trackPath, CancellationToken ct)
    {
        // Both the AcoustID key and the fpcalc path must be set, otherwise nothing runs.
        if (string.IsNullOrWhiteSpace(_opts.AcoustIdKey)
            || string.IsNullOrWhiteSpace(_opts.FpcalcPath))
        {
            return null;
        }

        try
        {
            // fpcalc runs before the AcoustID gate is taken, so a slow fingerprint does not hold
            // up other AcoustID callers.
            var (duration, fingerprint) = await RunFpcalcAsync(trackPath, ct);
            if (fingerprint == null || duration <= 0)
            {
                return null;
            }

            await _acoustid.GateAsync(ct);
            var url = $"https://api.acoustid.org/v2/lookup?client={_opts.AcoustIdKey}&meta=releaseids+releasegroupids&duration={duration}&fingerprint={Uri.EscapeDataString(fingerprint)}";
            using var resp = await _http.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
            {
                return null;
            }

            // Highest-score result first.
            var first = results[0];
            string? relMbid = null, rgMbid = null;
            if (first.TryGetProperty("releasegroups", out var rgs) && rgs.GetArrayLength() > 0)
            {
                // Release group and release are each taken from the first entry of their arrays in
                // that top result.
                rgMbid = Prop(rgs[0], "id");
            }

            if (first.TryGetProperty("releases", out var rels) && rels.GetArrayLength() > 0)
            {
                relMbid = Prop(rels[0], "id");
            }

            // The artist MBID is always null here, and null is returned only when neither MBID was
            // found.
            return relMbid == null && rgMbid == null ? null : new MbRelease(relMbid, rgMbid, null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Fingerprint failed for {Path}", trackPath);
            return null;
        }
    }

    private async Task<(int Duration, string? Fingerprint)> RunFpcalcAsync(
        string trackPath, CancellationToken ct)
    {
        // Runs fpcalc with JSON output on the given file, capturing stdout only, with no shell and
        // no console window.
        var psi = new System.Diagnostics.ProcessStartInfo(_opts.FpcalcPath)
        {
            ArgumentList = { "-json", trackPath },
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = System.Diagnostics.Process.Start(psi);
        if (p is null)
        {
            // A process that could not be started reads as no fingerprint.
            return (0, null);
        }

        try
        {
            // Reading stdout starts before waiting for exit, so the child cannot block on a full
            // output pipe while this method waits for it.
            var outTask = p.StandardOutput.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            var json = await outTask;
            if (string.IsNullOrWhiteSpace(json))
            {
                return (0, null);
            }

            using var doc = JsonDocument.Parse(json);
            // Duration is rounded to whole seconds, e.g. 215.6 becomes 216; a missing duration
            // stays 0, which FingerprintAsync rejects.
            var duration = doc.RootElement.TryGetProperty("duration", out var d) ? (int)Math.Round(d.GetDouble()) : 0;
            var fingerprint = doc.RootElement.TryGetProperty("fingerprint", out var f) ? f.GetString() : null;
            return (duration, fingerprint);
        }
        finally
        {
            // Kills fpcalc and its children if it is still running, e.g. after cancellation
            // interrupted the wait; errors while killing are ignored.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
        }
    }

    /// <summary>
    /// Returns the "url" of the first element of the named array, or null when the key is missing,
    /// is not an array or is empty.
    /// </summary>
    private static string? FirstUrl(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array
            || arr.GetArrayLength() <= 0)
        {
            return null;
        }

        return Prop(arr[0], "url");
    }

    /// <summary>
    /// Yields null for a missing property and for any non-string value, e.g. a numeric id also
    /// gives null.
    /// </summary>
    private static string? Prop(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    // Lucene query metacharacters are stripped from artist/album names.
    private static string Clean(string s) =>
        new string(s.Where(c => !"\"\\+-!(){}[]^~*?:/".Contains(c)).ToArray()).Trim();
}
