/*
 * Builds one test library under a fresh root, starts a host over both of its roots, and offers
 * lookups of artist ids, album ids and album tracks by name. xunit creates it once for the
 * "library" collection, so every test class there shares the same host and data and sees rows the
 * others add.
 */
using System.Text.Json.Nodes;

namespace Cylevio.Server.Tests;

/// <summary>One scanned library shared by the tests that only read it or add their own rows.</summary>
public sealed class LibraryFixture : IAsyncLifetime
{
    public Library Library { get; private set; } = null!;
    public TestHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var root = TestHost.NewRoot();
        Library = new Library(root);
        // Library must exist before the host starts, because the host is started over its Root1
        // and Root2, which sit under the same root.
        Host = await TestHost.StartAsync(new[] { Library.Root1, Library.Root2 }, root);
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    public Task<long> ArtistId(string name) => Host.IdAsync("/api/artists", "name", name);

    public Task<long> AlbumId(string title) => Host.IdAsync("/api/albums", "title", title);

    /// <summary>
    /// The album id is resolved first, so a title that several albums share resolves to whichever
    /// one AlbumId returns.
    /// </summary>
    public async Task<List<JsonNode>> Tracks(string albumTitle) =>
        (await Host.GetJsonAsync($"/api/albums/{await AlbumId(albumTitle)}/tracks")).AsArray().Select(t => t!).ToList();
}

[CollectionDefinition("library")]
public class LibraryCollection : ICollectionFixture<LibraryFixture> { }
