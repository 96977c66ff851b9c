/*
 * Exercises the HTTP API. LibraryTests reads and extends the shared scanned library: browsing,
 * reports, queues, ranged streaming, favourites, crates and AutoDJ. ScanTests builds a new root
 * and host in every test, because it adds roots, deletes files and rescans. LibraryTests' fixed
 * counts (11 tracks, one unreadable file, one duplicate group) hold only while the other classes
 * in the collection add rows without adding tracks or duplicates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Cylevio.Server.Scanning;

namespace Cylevio.Server.Tests;

[Collection("library")]
public class LibraryTests(LibraryFixture lib)
{
    private TestHost Host => lib.Host;

    [Fact]
    public async Task BrowseListsArtistsAlbumsTracksAndTheLibraryReports()
    {
        var alpha = await lib.ArtistId("Alpha Band");
        Assert.Equal("Alpha Band", (string)(await Host.GetJsonAsync($"/api/artists/{alpha}"))["name"]!);
        var albums = (await Host.GetJsonAsync($"/api/artists/{alpha}/albums")).AsArray().Select(a => (string)a!["title"]!).ToList();
        // Alpha Band has two albums titled First Light, and the list is sorted before comparing,
        // so the API's own order doesn't matter here.
        Assert.Equal(new[] { "Double Set", "First Light", "First Light" }, albums.Order());

        // CD1 and CD2 are one album, with the disc taken from the folder.
        var set = await lib.AlbumId("Double Set");
        // The two disc folders count as one album with two tracks, numbered disc 1 and disc 2 in
        // track order.
        Assert.Equal(2, (int)(await Host.GetJsonAsync($"/api/albums/{set}"))["trackCount"]!);
        var discs = (await lib.Tracks("Double Set")).Select(t => (int)t["discNo"]!).ToList();
        Assert.Equal(new[] { 1, 2 }, discs);

        // Stats and dashboard must agree on the track count.
        Assert.Equal(11, (int)(await Host.GetJsonAsync("/api/stats"))["tracks"]!);
        Assert.Equal(11, (int)(await Host.GetJsonAsync("/api/dashboard"))["counts"]!["tracks"]!);
        var diag = await Host.GetJsonAsync("/api/diagnostics");
        // Diagnostics count one unreadable file, and the newest error's path names broken.mp3.
        Assert.Equal(1, (int)diag["unreadable"]!);
        Assert.Contains("broken.mp3", (string)diag["recentErrors"]![0]!["path"]!);

        var dups = await Host.GetJsonAsync("/api/duplicates");
        // The single duplicate group is titled First Light, the title two of Alpha Band's albums
        // share.
        Assert.Equal(1, (int)dups["groupCount"]!);
        Assert.Equal("First Light", (string)dups["groups"]![0]!["title"]!);
    }

    [Fact]
    public async Task QueuesStartAtTheChosenTrack()
    {
        var album = await Host.GetJsonAsync($"/api/queue/album/{await lib.AlbumId("Double Set")}");
        // An album queue holds both discs' tracks, and an artist queue for Beta Solo begins with
        // Señor Blue.
        Assert.Equal(2, album["items"]!.AsArray().Count);
        var artist = await Host.GetJsonAsync($"/api/queue/artist/{await lib.ArtistId("Beta Solo")}");
        Assert.Equal("Señor Blue", (string)artist["items"]![0]!["title"]!);

        var run = (await lib.Tracks("First Light")).First(t => (string)t["title"]! == "Morning Run");
        var queue = await Host.GetJsonAsync($"/api/queue/track/{run["id"]}");
        // A track queue starts at the chosen track: startIndex 1 puts Morning Run second, as its
        // file name 02 does.
        Assert.Equal(1, (int)queue["startIndex"]!);
        // An id with no track gives 404, not an empty queue.
        Assert.Equal(HttpStatusCode.NotFound, (await Host.Http.GetAsync("/api/queue/track/999999")).StatusCode);
    }

    [Fact]
    public async Task StreamServesTheFileWithRanges()
    {
        var id = (await lib.Tracks("Double Set"))[0]["id"];
        var whole = await Host.Http.GetAsync($"/api/stream/{id}");
        // Double Set's tracks are WAV files, so the whole file is served as audio/wav.
        Assert.Equal("audio/wav", whole.Content.Headers.ContentType!.MediaType);

        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/stream/{id}");
        // The range 0 to 99 is inclusive: 100 bytes, answered with 206.
        req.Headers.Range = new RangeHeaderValue(0, 99);
        var part = await Host.Http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(100, (await part.Content.ReadAsByteArrayAsync()).Length);

        Assert.Equal(HttpStatusCode.NotFound, (await Host.Http.GetAsync("/api/stream/999999")).StatusCode);
    }

    [Fact]
    public async Task FavouritesTakeTracksAndAlbumsOnly()
    {
        var album = await lib.AlbumId("Ramón Sings");
        // An album is accepted, while the unknown type "playlist" gets 400 and stores nothing.
        var (status, _) = await Host.PostJsonAsync("/api/favourite", new { type = "album", id = album, value = true });
        Assert.Equal(HttpStatusCode.OK, status);
        (status, _) = await Host.PostJsonAsync("/api/favourite", new { type = "playlist", id = album, value = true });
        Assert.Equal(HttpStatusCode.BadRequest, status);

        var favs = await Host.GetJsonAsync("/api/favourites");
        // The favourite stays on the shared host for every later test in the collection.
        Assert.Contains(favs["albums"]!.AsArray(), a => (long)a!["id"]! == album);
    }

    [Fact]
    public async Task CratesAreMadeEditedCopiedAndDeleted()
    {
        var t = (await lib.Tracks("Double Set")).Select(x => (long)x["id"]!).ToList();
        var song = (long)(await lib.Tracks("Ramón Sings"))[0]["id"]!;
        // A name of only spaces is refused with 400, so blank names count as empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.PostJsonAsync("/api/crates", new { name = "  ", trackIds = t })).Status);

        var (_, made) = await Host.PostJsonAsync("/api/crates", new { name = "Road Trip", trackIds = t });
        var id = (long)made!["id"]!;
        var listed = (await Host.GetJsonAsync("/api/crates")).AsArray().First(c => (long)c!["id"]! == id)!;
        // With no cover track chosen, the crate's cover is the album art of Double Set, which its
        // tracks come from.
        Assert.Equal($"/api/art/album/{await lib.AlbumId("Double Set")}", (string)listed["coverUrl"]!);

        // The PUT sends the same name and tracks and sets the cover to the second track, which GET
        // then reports.
        var put = await Host.Http.PutAsJsonAsync($"/api/crates/{id}", new { name = "Road Trip", trackIds = t, coverTrackId = t[1] });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        Assert.Equal(t[1], (long)(await Host.GetJsonAsync($"/api/crates/{id}"))["coverTrackId"]!);

        // Adding a track answers added true, and the same id again answers false, so the crate
        // holds 2 + 1 = 3 tracks, not 4.
        Assert.True((bool)(await Host.PostJsonAsync($"/api/crates/{id}/tracks", new { trackId = song })).Body!["added"]!);
        Assert.False((bool)(await Host.PostJsonAsync($"/api/crates/{id}/tracks", new { trackId = song })).Body!["added"]!);
        Assert.Equal(3, (await Host.GetJsonAsync($"/api/crates/{id}"))["tracks"]!.AsArray().Count);

        var copy = (await Host.PostJsonAsync($"/api/crates/{id}/duplicate", null)).Body!;
        // The copy takes the name with "_1" appended.
        Assert.Equal("Road Trip_1", (string)copy["name"]!);

        await Host.Http.DeleteAsync($"/api/crates/{id}");
        Assert.Equal(HttpStatusCode.NotFound, (await Host.Http.GetAsync($"/api/crates/{id}")).StatusCode);
    }

    [Fact]
    public async Task AutoDjFillsItsCrateFromTheSeedAndFilters()
    {
        var seed = (long)(await lib.Tracks("First Light")).First(x => (string)x["title"]! == "Dawn")["id"]!;
        // stickArtist with stickYear and yearWindow 0 keeps only the seed's artist and year,
        // lengthMaxSec 2 drops tracks over two seconds, and size caps the crate at 10.
        var (status, body) = await Host.PostJsonAsync("/api/autodj", new
        {
            seedTrackId = seed, stickArtist = true, stickYear = true, yearWindow = 0, lengthMaxSec = 2, size = 10,
        });
        Assert.Equal(HttpStatusCode.OK, status);
        var crate = await Host.GetJsonAsync($"/api/crates/{body!["crateId"]}");
        Assert.Equal("AutoDJ", (string)crate["name"]!);
        // Long Road is too long and Double Set is from another year; the seed itself is left out.
        var titles = crate["tracks"]!.AsArray().Select(x => (string)x!["title"]!).Order().ToList();
        // The one Dawn left belongs to the other First Light album, since the seed's own track is
        // left out.
        Assert.Equal(new[] { "Dawn", "Morning Run", "Morning Run" }, titles);

        // A request without a seed track gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.PostJsonAsync("/api/autodj", new { size = 10 })).Status);
    }
}

public class ScanTests
{
    [Fact]
    public async Task RootsAreSeededAddedAndCheckedForExistence()
    {
        var root = TestHost.NewRoot();
        var lib = new Library(root);
        // Untagged, in a disc folder: the artist comes from the folder above the album.
        var live = Path.Combine(lib.Root2, "Solo Artist", "Live Set", "CD1", "01 - Opening.wav");
        // The WAV is written, then TagLib removes every tag type and saves, so only the folders
        // Solo Artist/Live Set/CD1 can name the artist and album.
        Library.Wav(live, 0.5, "Opening", "", "", 1);
        using (var f = TagLib.File.Create(live)) { f.RemoveTags(TagLib.TagTypes.AllTags); f.Save(); }
        // The host starts over Root1 only, so Root2 has to come in through the API.
        await using var host = await TestHost.StartAsync(new[] { lib.Root1 }, root);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostJsonAsync("/api/roots", new { path = Path.Combine(root, "nowhere") })).Status);
        // A missing path gets 400 and an existing one 202, which doesn't wait for the scan;
        // ScanAsync runs before the artists are read.
        Assert.Equal(HttpStatusCode.Accepted, (await host.PostJsonAsync("/api/roots", new { path = lib.Root2 })).Status);
        var roots = (await host.GetJsonAsync("/api/roots")).AsArray().Select(r => (string)r!["path"]!).ToList();
        // Roots are listed seeded first, then added.
        Assert.Equal(new[] { lib.Root1, lib.Root2 }, roots);
        await host.ScanAsync();
        Assert.Contains("Solo Artist", (await host.GetJsonAsync("/api/artists")).AsArray().Select(a => (string)a!["name"]!));
    }

    [Fact]
    public async Task RescanCountsUnchangedFilesAndDropsDeletedOnes()
    {
        var root = TestHost.NewRoot();
        var lib = new Library(root);
        await using var host = await TestHost.StartAsync(new[] { lib.Root1 }, root);
        // A scan cancelled before it starts leaves the way free for the next one.
        await host.App.Services.GetRequiredService<ScanService>().StartScanAsync(new CancellationToken(true));
        var first = await host.ScanAsync();
        Assert.Equal(2, (int)first["state"]!);
        // The host already read Root1's 8 files at startup, so this scan finds all 8 unchanged and
        // upserts none.
        Assert.Equal(8, (int)first["filesSeen"]!);
        Assert.Equal(0, (int)first["tracksUpserted"]!);
        Assert.Equal(8, (int)first["unchanged"]!);

        // Removing the file from disk and rescanning drops its track, and the two tracks left keep
        // their order.
        File.Delete(Path.Combine(lib.Root1, "Alpha Band", "First Light", "02 - Morning Run.wav"));
        await host.ScanAsync();
        var firstLight = await host.IdAsync("/api/albums", "title", "First Light");
        var titles = (await host.GetJsonAsync($"/api/albums/{firstLight}/tracks")).AsArray().Select(t => (string)t!["title"]!);
        Assert.Equal(new[] { "Dawn", "Long Road" }, titles);
    }

    [Fact]
    public async Task FirstScanReadsTagsAndCountsTheUnreadableFile()
    {
        var root = TestHost.NewRoot();
        var lib = new Library(root);
        await using var host = await TestHost.StartAsync(new[] { lib.Root1 }, root);
        // Status is read with no scan requested, so the host's startup scan has already finished:
        // 8 files seen, 8 upserted and one error.
        var scan = await host.GetJsonAsync("/api/scan/status");
        Assert.Equal(8, (int)scan["filesSeen"]!);
        Assert.Equal(8, (int)scan["tracksUpserted"]!);
        Assert.Equal(1, (int)scan["errors"]!);
        var album = await host.IdAsync("/api/albums", "title", "First Light");
        Assert.Equal(1999, (int)(await host.GetJsonAsync($"/api/albums/{album}"))["year"]!);
        var track = (await host.GetJsonAsync($"/api/albums/{album}/tracks"))[0]!;
        // The year 1999 comes from the tags. The first track is Dawn, 1200 ms long at 8000 Hz.
        Assert.Equal(("Dawn", 1200, 8000), ((string)track["title"]!, (int)track["durationMs"]!, (int)track["sampleRate"]!));
    }
}
