/*
 * Tests startup in fresh or older data folders: database creation, stats and about, moving a
 * version 7 library's playlists into crates, the stamped service worker, the app shell for unknown
 * paths, and port settings. Every test starts its own host on its own root.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Cylevio.Server.Tests;

public class StartTests
{
    [Fact]
    public async Task FreshStartCreatesTheDatabaseAndServesStatsAndAbout()
    {
        await using var host = await TestHost.StartAsync();
        Assert.True(File.Exists(Path.Combine(host.Root, "data", "library.db")));
        var stats = await host.GetJsonAsync("/api/stats");
        Assert.Equal(0, (int)stats["tracks"]!);
        var about = await host.GetJsonAsync("/api/about");
        // The host reports the OS it runs on, so this assertion holds only on Linux.
        Assert.Equal("Linux", (string)about["os"]!);
    }

    /// <summary>A version 7 library with one playlist, made before the host starts on it.</summary>
    private static string OldLibrary(string playlistsTable)
    {
        var root = TestHost.NewRoot();
        Directory.CreateDirectory(Path.Combine(root, "data"));
        // Pooling=False makes Dispose close the file, so no pooled connection holds library.db
        // when the host opens it.
        using var c = new SqliteConnection($"Data Source={Path.Combine(root, "data", "library.db")};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        // The caller supplies the playlists table. user_version 7 is the schema version the host
        // starts from.
        cmd.CommandText = playlistsTable + "CREATE TABLE playlist_tracks(playlist_id INTEGER, track_id INTEGER, position INTEGER);"
            + "INSERT INTO playlists(id, name) VALUES(1, 'Road trip'); PRAGMA user_version=7;";
        cmd.ExecuteNonQuery();
        return root;
    }

    [Fact]
    public async Task AnOlderLibraryMovesItsPlaylistsToCratesOrKeepsThem()
    {
        // A playlists table with created_at and updated_at defaults moves its playlist into
        // crates.
        var moved = OldLibrary("CREATE TABLE playlists(id INTEGER PRIMARY KEY, name TEXT, created_at INTEGER DEFAULT 1, updated_at INTEGER DEFAULT 1);");
        await using (var host = await TestHost.StartAsync(root: moved))
            Assert.Equal("Road trip", (string)(await host.GetJsonAsync("/api/crates"))[0]!["name"]!);

        // A playlist that can't be copied stays where it was, for a later start.
        var kept = OldLibrary("CREATE TABLE playlists(id INTEGER PRIMARY KEY, name TEXT);");
        await using (var host = await TestHost.StartAsync(root: kept))
        {
            using var c = new SqliteConnection($"Data Source={Path.Combine(kept, "data", "library.db")};Pooling=False");
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT name FROM playlists;";
            Assert.Equal("Road trip", cmd.ExecuteScalar());
        }
    }

    [Fact]
    public async Task ServiceWorkerIsStampedAndUnknownPathsGetTheShell()
    {
        await using var host = await TestHost.StartAsync();
        var sw = await host.Http.GetAsync("/sw.js");
        var body = await sw.Content.ReadAsStringAsync();
        // The placeholder in sw.js is replaced by a shell- stamp, and no-cache makes browsers
        // check it on every load.
        Assert.DoesNotContain("__SHELL_VERSION__", body);
        Assert.Contains("shell-", body);
        Assert.Equal("no-cache", sw.Headers.CacheControl!.ToString());

        // A path the server doesn't know, /albums/12, gets the app shell page.
        var page = await host.Http.GetStringAsync("/albums/12");
        Assert.Contains("<title>Cylevio</title>", page);
    }

    [Fact]
    public async Task SettingsSaveANewPortWithoutRestartingAndRefusePortZero()
    {
        await using var host = await TestHost.StartAsync();
        var (status, body) = await host.PostJsonAsync("/api/settings", new { port = 9123 });
        Assert.Equal(HttpStatusCode.OK, status);
        // A new port is saved and reported without a restart.
        Assert.False((bool)body!["restarting"]!);
        Assert.Equal(9123, (int)(await host.GetJsonAsync("/api/settings"))["port"]!);

        (status, _) = await host.PostJsonAsync("/api/settings", new { port = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(9123, (int)(await host.GetJsonAsync("/api/settings"))["port"]!);
    }
}
