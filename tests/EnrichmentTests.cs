/*
 * Runs the tag, artwork and photo enrichment passes against the Library fixture and checks what
 * they write back: artist and album tags, years, album covers, backdrops and logos, and artist
 * photos from Wikipedia. Each pass is started over HTTP or through its service taken from the
 * host's container, polled to an end state with WaitDoneAsync, and read back through the API. The
 * tests also pin the order the passes need. Tags wait for a running scan, photos wait for a
 * finished artwork pass, and a pass cancelled right after it starts still ends so another can
 * start.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Cylevio.Server.Artwork;

namespace Cylevio.Server.Tests;

/// <summary>
/// Through stubs/WebServices, the stand-in for the web metadata services, which tests/run starts
/// and points HTTPS_PROXY and SSL_CERT_FILE at.
/// </summary>
public class EnrichmentTests
{
    /// <summary>
    /// Artwork settings handed to the host only in the artwork test. FpcalcPath names the
    /// fingerprint tool that lets the Basement Tapes file be found by its sound.
    /// </summary>
    private static readonly object Keys = new { FanartTvKey = "stub-fanart-key", AcoustIdKey = "stub-acoustid-key", FpcalcPath = "/usr/bin/fpcalc" };

    /// <summary>
    /// Polls a status endpoint every 200 ms until state leaves 0 and 1, and returns that final
    /// status. The tests expect 2 after a full pass and 3 after a cancel. Past the deadline it
    /// throws TimeoutException with the status path as its message.
    /// </summary>
    private static async Task<JsonNode> WaitDoneAsync(TestHost host, string status, int seconds = 90)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(200))
        {
            var s = await host.GetJsonAsync(status);
            if ((int)s["state"]! is not (0 or 1)) return s;
        }
        throw new TimeoutException(status);
    }

    /// <summary>
    /// Flattens a tag list into "type:value" strings in the order the server returns them, so the
    /// asserts check order as well as content.
    /// </summary>
    private static async Task<List<string>> TagsAsync(TestHost host, string path) =>
        (await host.GetJsonAsync(path)).AsArray().Select(t => $"{t!["type"]}:{t["value"]}").ToList();

    [Fact]
    public async Task TagPassClassifiesArtistsFillsGenresAndYearsAndFeedsAutoDj()
    {
        var root = TestHost.NewRoot();
        var lib = new Library(root);
        await using var host = await TestHost.StartAsync(new[] { lib.Root1 }, root);
        // Start answers 202 at once; the pass runs in the background and is followed only through
        // its status.
        Assert.Equal(HttpStatusCode.Accepted, (await host.Http.PostAsync("/api/tags/start", null)).StatusCode);
        var done = await WaitDoneAsync(host, "/api/tags/status");
        Assert.Equal(2, (int)done["state"]!);
        // Gamma Trio and Misc are unknown artists, Quiet Hours and Junk unknown albums.
        Assert.Equal(4, (int)done["notFound"]!);

        var alpha = await host.IdAsync("/api/artists", "name", "Alpha Band");
        Assert.Equal(new[] { "kind:Group", "gender:Mixed", "genre:rock", "genre:indie rock" }, await TagsAsync(host, $"/api/artists/{alpha}/tags"));
        var beta = await host.IdAsync("/api/artists", "name", "Beta Solo");
        Assert.Equal(new[] { "kind:Solo", "gender:Male", "genre:folk" }, await TagsAsync(host, $"/api/artists/{beta}/tags"));
        Assert.Empty(await TagsAsync(host, $"/api/artists/{await host.IdAsync("/api/artists", "name", "Gamma Trio")}/tags"));
        var first = await host.IdAsync("/api/albums", "title", "First Light");
        Assert.Equal(new[] { "genre:rock", "genre:power pop" }, await TagsAsync(host, $"/api/albums/{first}/tags"));
        var ramon = await host.IdAsync("/api/albums", "title", "Ramón Sings");
        // Ramón Sings was written without a year (year 0 in Library.Wav), so 2011 can only have
        // come from the tag pass.
        Assert.Equal(2011, (int)(await host.GetJsonAsync($"/api/albums/{ramon}"))["year"]!);

        // A rerun has nothing left to do: it only asks again about the four it could not find.
        await host.Http.PostAsync("/api/tags/start", null);
        var rerun = await WaitDoneAsync(host, "/api/tags/status");
        Assert.Equal((4, 4, 0, 0), ((int)rerun["total"]!, (int)rerun["notFound"]!, (int)rerun["genresAdded"]!, (int)rerun["classified"]!));

        // The first track listed for First Light seeds every AutoDJ call below.
        var dawn = (long)(await host.GetJsonAsync($"/api/albums/{first}/tracks"))[0]!["id"]!;
        // Builds an AutoDJ crate from the given filters and returns the distinct artist names in
        // it, or an empty list when the server reports that nothing fit.
        async Task<List<string>> AutoDj(object filters)
        {
            var made = (await host.PostJsonAsync("/api/autodj", filters)).Body!;
            if ((bool)made["empty"]!) return new();
            return (await host.GetJsonAsync($"/api/crates/{made["crateId"]}"))["tracks"]!.AsArray().Select(t => (string)t!["artistName"]!).Distinct().ToList();
        }
        // Holding the seed's genre leaves only Alpha Band. Solo draws only Beta Solo, classified
        // Solo above. Female still yields Alpha Band, whose gender tag is Mixed.
        Assert.Equal(new[] { "Alpha Band" }, await AutoDj(new { seedTrackId = dawn, stickGenre = true, size = 50 }));
        Assert.Equal(new[] { "Beta Solo" }, await AutoDj(new { seedTrackId = dawn, solo = true, size = 50 }));
        Assert.Equal(new[] { "Alpha Band" }, await AutoDj(new { seedTrackId = dawn, female = true, size = 50 }));
    }

    [Fact]
    public async Task TagPassWaitsForTheScanAndCanBeCancelled()
    {
        var root = TestHost.NewRoot();
        var lib = new Library(root);
        await using var host = await TestHost.StartAsync(new[] { lib.Root1 }, root);
        var many = Path.Combine(root, "many");
        // Spreads 4000 tiny files over 30 bands and 90 albums. For example, i = 31 gives Band 1
        // (31 % 30) and Album 31 (31 % 90).
        for (int i = 0; i < 4000; i++)
            Library.Wav(Path.Combine(many, $"Band {i % 30}", $"Album {i % 90}", $"{i:0000} - Song.wav"), 0.01, $"Song {i}", $"Band {i % 30}", $"Album {i % 90}", 1);

        // Adding the folder starts a scan of 4000 new files, which takes a second or so.
        Assert.Equal(HttpStatusCode.Accepted, (await host.PostJsonAsync("/api/roots", new { path = many })).Status);
        // Waits up to about a second for the scan to report state 1, so the tag start below meets
        // a scan still running.
        for (int i = 0; i < 100 && (int)(await host.GetJsonAsync("/api/scan/status"))["state"]! != 1; i++) await Task.Delay(10);
        var refused = await host.PostJsonAsync("/api/tags/start", null);
        Assert.Equal(HttpStatusCode.Conflict, refused.Status);
        Assert.Equal("Library is scanning — try again shortly", (string)refused.Body!["error"]!);
        while ((int)(await host.GetJsonAsync("/api/scan/status"))["state"]! == 1) await Task.Delay(50);

        Assert.Equal(HttpStatusCode.Accepted, (await host.Http.PostAsync("/api/tags/start", null)).StatusCode);
        // Cancelled right after it starts, the pass must end with state 3 while processed is still
        // below total.
        await host.Http.PostAsync("/api/tags/cancel", null);
        var done = await WaitDoneAsync(host, "/api/tags/status", 10);
        Assert.Equal(3, (int)done["state"]!);
        Assert.True((int)done["processed"]! < (int)done["total"]!);

        // Cancelled the moment it is started, a run still ends and frees the way for the next.
        var tags = host.App.Services.GetRequiredService<TagEnricher>();
        Assert.True(tags.Start());
        tags.Cancel();
        Assert.Equal(3, (int)(await WaitDoneAsync(host, "/api/tags/status", 10))["state"]!);
    }

    [Fact]
    public async Task FindMissingArtworkThenArtistPhotosFromWikipedia()
    {
        var root = TestHost.NewRoot();
        var lib = new Library(root);
        // Only its sound is known to the stand-in: found by fingerprint, not by name.
        var tape = Path.Combine(lib.Root1, "Delta", "Basement Tapes", "01 - Side A.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(tape)!);
        // The audio is copied from the audio folder under CYLEVIO_WEBSTUB_DIR. That variable must
        // be set, or Path.Combine throws on the null.
        File.Copy(Path.Combine(Environment.GetEnvironmentVariable("CYLEVIO_WEBSTUB_DIR")!, "audio", "lost-sessions.wav"), tape);
        await using var host = await TestHost.StartAsync(new[] { lib.Root1 }, root, artwork: Keys);

        // Before any artwork pass, photos report unavailable, and starting them is refused with
        // 409 and this message.
        Assert.False((bool)(await host.GetJsonAsync("/api/photos/available"))["available"]!);
        var early = await host.PostJsonAsync("/api/photos/start", null);
        Assert.Equal(HttpStatusCode.Conflict, early.Status);
        Assert.Equal("Please use Find missing artwork first", (string)early.Body!["error"]!);

        // Each pass, cancelled the moment it is started, still ends and frees the way.
        var artwork = host.App.Services.GetRequiredService<ArtworkEnricher>();
        Assert.True(artwork.Start());
        artwork.Cancel();
        Assert.Equal(3, (int)(await WaitDoneAsync(host, "/api/enrich/status", 10))["state"]!);
        Assert.Equal(HttpStatusCode.Accepted, (await host.Http.PostAsync("/api/enrich/start", null)).StatusCode);
        // A second start while the first run is still going gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Http.PostAsync("/api/enrich/start", null)).StatusCode);
        var done = await WaitDoneAsync(host, "/api/enrich/status");
        Assert.Equal(2, (int)done["state"]!);

        // Fetches an image and decodes it only for its width and height.
        async Task<(int, int)> Art(string path) => Library.Size(await host.Http.GetByteArrayAsync(path));
        // All three albums come back with 400×400 covers, even Ramón Sings, whose only art was a
        // 120×90 embedded picture, and Basement Tapes, which was found by fingerprint.
        Assert.Equal((400, 400), await Art($"/api/art/album/{await host.IdAsync("/api/albums", "title", "Double Set")}"));
        Assert.Equal((400, 400), await Art($"/api/art/album/{await host.IdAsync("/api/albums", "title", "Ramón Sings")}"));
        Assert.Equal((400, 400), await Art($"/api/art/album/{await host.IdAsync("/api/albums", "title", "Basement Tapes")}"));
        var alpha = await host.IdAsync("/api/artists", "name", "Alpha Band");
        // The backdrop and logo keep their own sizes, 1280×720 and 800×310.
        Assert.Equal((1280, 720), await Art($"/api/art/artist/{alpha}?type=backdrop"));
        Assert.Equal((800, 310), await Art($"/api/art/artist/{alpha}?type=logo"));
        Assert.NotNull((await host.GetJsonAsync("/api/dashboard"))["lastUpdated"]!["artwork"]);
        Assert.True((bool)(await host.GetJsonAsync("/api/photos/available"))["available"]!);

        var photos = host.App.Services.GetRequiredService<PhotoEnricher>();
        Assert.True(photos.Start());
        photos.Cancel();
        Assert.Equal(3, (int)(await WaitDoneAsync(host, "/api/photos/status", 10))["state"]!);
        Assert.Equal(HttpStatusCode.Accepted, (await host.Http.PostAsync("/api/photos/start", null)).StatusCode);
        Assert.Equal(2, (int)(await WaitDoneAsync(host, "/api/photos/status"))["state"]!);
        var delta = await host.IdAsync("/api/artists", "name", "Delta");
        // Delta gets its photo from Wikipedia. Its source page is recorded, and exactly one file
        // is stored under data/artwork/wikipedia.
        var listed = (await host.GetJsonAsync("/api/photos/list"))["artists"]!.AsArray().First(a => (long)a!["id"]! == delta)!;
        Assert.Equal("wikipedia", (string)listed["source"]!);
        Assert.StartsWith("https://en.wikipedia.org/wiki/Delta_", (string)listed["sourceUrl"]!);
        Assert.Single(Directory.GetFiles(Path.Combine(host.Root, "data", "artwork", "wikipedia")));
        Assert.Equal((300, 400), await Art($"/api/art/artist/{delta}"));

        // Clearing takes back the Wikipedia photos only.
        var gamma = await host.IdAsync("/api/artists", "name", "Gamma Trio");
        // Gamma Trio gets a local 40×40 PNG upload, so the clear below has a photo it must leave
        // alone.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Library.Image(40, 40, SkiaSharp.SKEncodedImageFormat.Png)), "file", "g.png" } };
        (await host.Http.PostAsync($"/api/photos/{gamma}/upload", form)).EnsureSuccessStatusCode();
        // Only Delta's Wikipedia photo counts as removed. Gamma Trio keeps its upload with source
        // local, and the wikipedia folder ends up empty.
        Assert.Equal(1, (int)(await host.PostJsonAsync("/api/photos/clear", null)).Body!["removed"]!);
        var after = (await host.GetJsonAsync("/api/photos/list"))["artists"]!.AsArray();
        Assert.False((bool)after.First(a => (long)a!["id"]! == delta)!["hasPhoto"]!);
        Assert.Equal("local", (string)after.First(a => (long)a!["id"]! == gamma)!["source"]!);
        Assert.Empty(Directory.GetFiles(Path.Combine(host.Root, "data", "artwork", "wikipedia")));
    }
}
