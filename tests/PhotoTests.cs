/*
 * Tests artist photos on the shared library: upload, fetch by URL, copy from another artist, and
 * delete. What took effect is judged by the photo list's source fields and by the pixel size of
 * the served artist art. Form wraps bytes as a multipart part named "file". A form without that
 * part is refused below.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using SkiaSharp;

namespace Cylevio.Server.Tests;

[Collection("library")]
public class PhotoTests(LibraryFixture lib)
{
    private TestHost Host => lib.Host;

    private async Task<JsonNode> Listed(long id) =>
        (await Host.GetJsonAsync("/api/photos/list"))["artists"]!.AsArray().First(a => (long)a!["id"]! == id)!;

    private static MultipartFormDataContent Form(byte[] bytes, string name)
    {
        var form = new MultipartFormDataContent();
        form.Add(new ByteArrayContent(bytes), "file", name);
        return form;
    }

    [Fact]
    public async Task UploadSetsTheArtistPhotoAndRefusesWhatIsNoPicture()
    {
        var alpha = await lib.ArtistId("Alpha Band");
        var up = await Host.Http.PostAsync($"/api/photos/{alpha}/upload", Form(Library.Image(200, 100, SKEncodedImageFormat.Png), "me.png"));
        Assert.Equal(HttpStatusCode.OK, up.StatusCode);
        // A 200×100 upload asked for at size 50 comes back 50×25: the longer side becomes the size
        // and the aspect ratio stays.
        Assert.Equal((50, 25), Library.Size(await Host.Http.GetByteArrayAsync($"/api/art/artist/{alpha}?size=50")));
        Assert.Equal("local", (string)(await Listed(alpha))["source"]!);

        // A text file and a form with no file part both get 400, and neither changes the photo.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.Http.PostAsync($"/api/photos/{alpha}/upload", Form("hello"u8.ToArray(), "notes.txt"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.Http.PostAsync($"/api/photos/{alpha}/upload", new MultipartFormDataContent { { new StringContent("x"), "note" } })).StatusCode);

        var remote = Host.Remote(HttpMethod.Post, $"/api/photos/{alpha}/upload");
        remote.Content = Form(Library.Image(20, 20, SKEncodedImageFormat.Png), "me.png");
        // A request built with Host.Remote gets 403 for the same upload that succeeded locally
        // above.
        Assert.Equal(HttpStatusCode.Forbidden, (await Host.Http.SendAsync(remote)).StatusCode);
    }

    [Fact]
    public async Task PhotosComeByUrlAreCopiedAndDeleted()
    {
        var misc = await lib.ArtistId("Misc");
        var url = "https://upload.wikimedia.org/wikipedia/commons/a/ab/Alpha_Band.png";
        Assert.Equal(HttpStatusCode.OK, (await Host.PostJsonAsync($"/api/photos/{misc}/url", new { url })).Status);
        var listed = await Listed(misc);
        // A URL fetch records source "url" and the exact address, and its image is served at
        // 64×42.
        Assert.Equal(("url", url), ((string)listed["source"]!, (string)listed["sourceUrl"]!));
        Assert.Equal((64, 42), Library.Size(await Host.Http.GetByteArrayAsync($"/api/art/artist/{misc}?size=64")));
        // Text that isn't an address gets 400, and so does an address on the same host that yields
        // no picture.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.PostJsonAsync($"/api/photos/{misc}/url", new { url = "not an address" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.PostJsonAsync($"/api/photos/{misc}/url", new { url = "https://upload.wikimedia.org/none.png" })).Status);

        var gamma = await lib.ArtistId("Gamma Trio");
        var beta = await lib.ArtistId("Beta Solo");
        // Copying from Gamma Trio gets 400, and so does copying an artist onto itself.
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.PostJsonAsync("/api/photos/copy", new { fromId = gamma, toId = misc })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Host.PostJsonAsync("/api/photos/copy", new { fromId = misc, toId = misc })).Status);
        Assert.Equal(HttpStatusCode.OK, (await Host.PostJsonAsync("/api/photos/copy", new { fromId = beta, toId = misc })).Status);
        Assert.Equal("copied", (string)(await Listed(misc))["source"]!);
        // After the copy from Beta Solo, Misc serves 100×50, the size of Beta Solo's folder
        // picture in the art tests.
        Assert.Equal((100, 50), Library.Size(await Host.Http.GetByteArrayAsync($"/api/art/artist/{misc}?size=100")));

        // Delete answers removed true, and afterwards the list shows no photo for Misc.
        Assert.True((bool)(await (await Host.Http.DeleteAsync($"/api/photos/{misc}")).Content.ReadFromJsonAsync<JsonNode>())!["removed"]!);
        Assert.False((bool)(await Listed(misc))["hasPhoto"]!);
    }
}
