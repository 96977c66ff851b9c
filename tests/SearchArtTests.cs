/*
 * Tests search and artwork on the shared library. Names runs a search and takes one field from one
 * result list. Picture requires a 200 JPEG and returns its pixel size.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Cylevio.Server.Tests;

[Collection("library")]
public class SearchArtTests(LibraryFixture lib)
{
    private TestHost Host => lib.Host;

    private async Task<List<string>> Names(string q, string list, string field) =>
        (await Host.GetJsonAsync("/api/search?q=" + Uri.EscapeDataString(q)))[list]!.AsArray()
            .Select(x => (string)x![field]!).ToList();

    [Fact]
    public async Task SearchMatchesWordPrefixesWithoutAccents()
    {
        // Each word matches as a prefix, ignoring case and accents: "ramon" finds Ramón, and
        // "SENOR bl" finds Señor Blue.
        Assert.Equal(new[] { "Alpha Band" }, await Names("alp", "artists", "name"));
        Assert.Equal(new[] { "Ramón Sings" }, await Names("ramon", "albums", "title"));
        Assert.Equal(new[] { "Señor Blue" }, await Names("SENOR bl", "tracks", "title"));
        // Every word must match.
        Assert.Empty(await Names("senor dawn", "tracks", "title"));
    }

    [Fact]
    public async Task SearchTakesEmptyAndSyntaxLikeQueries()
    {
        // An empty query gives three empty lists, not an error.
        var empty = await Host.GetJsonAsync("/api/search?q=");
        Assert.Empty(empty["artists"]!.AsArray());
        Assert.Empty(empty["albums"]!.AsArray());
        Assert.Empty(empty["tracks"]!.AsArray());
        // Quotes, a minus, a field colon, a star, an open bracket and a bare NOT are all taken as
        // plain text and answered with 200. A leading quote still finds both Dawn tracks.
        foreach (var q in new[] { "\"dawn", "dawn -road", "title:dawn*", "(dawn OR", "NOT" })
            Assert.Equal(HttpStatusCode.OK, (await Host.Http.GetAsync("/api/search?q=" + Uri.EscapeDataString(q))).StatusCode);
        Assert.Equal(new[] { "Dawn", "Dawn" }, await Names("\"dawn", "tracks", "title"));
    }

    private async Task<(int W, int H)> Picture(string path)
    {
        var resp = await Host.Http.GetAsync(path);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Equal("image/jpeg", resp.Content.Headers.ContentType!.MediaType);
        return Library.Size(await resp.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task AlbumArtIsScaledFromTheCoverFileOrTheEmbeddedPicture()
    {
        // First Light's 300×200 cover at size 64 scales to 64×42.67, returned as 64×43. Ramón
        // Sings comes from its embedded picture at 64×48.
        Assert.Equal((64, 43), await Picture($"/api/art/album/{await lib.AlbumId("First Light")}?size=64"));
        Assert.Equal((64, 48), await Picture($"/api/art/album/{await lib.AlbumId("Ramón Sings")}?size=64"));
        // Never enlarged.
        Assert.Equal((300, 200), await Picture($"/api/art/album/{await lib.AlbumId("First Light")}?size=1000"));
        // The Junk album has no art of any kind, so it gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Host.Http.GetAsync($"/api/art/album/{await lib.AlbumId("Junk")}")).StatusCode);
    }

    [Fact]
    public async Task ArtistArtIsTheFolderPictureElseTheRepresentativeAlbum()
    {
        // Beta Solo's folder picture is 100×50. Gamma Trio falls back to its representative album,
        // served square at 60×60.
        Assert.Equal((100, 50), await Picture($"/api/art/artist/{await lib.ArtistId("Beta Solo")}?size=100"));
        Assert.Equal((60, 60), await Picture($"/api/art/artist/{await lib.ArtistId("Gamma Trio")}?size=60"));
    }
}
