/*
 * Drives the backup endpoints through a running test host. An export writes a copy into a chosen
 * folder, and the info call then lists it; a restore of that copy undoes a crate made afterwards
 * once the host restarts. A second test checks that restore turns away a file that is not a
 * library or does not exist, and that export refuses a remote caller.
 */
using System.Net;
using System.Net.Http.Json;

namespace Cylevio.Server.Tests;

public class BackupTests
{
    [Fact]
    public async Task ExportListsTheCopyAndRestoreBringsItBackAfterARestart()
    {
        var host = await TestHost.StartAsync();
        try
        {
            var folder = Path.Combine(host.Root, "backups");
            Directory.CreateDirectory(folder);
            // A path of only whitespace is rejected with 400 before anything is written.
            Assert.Equal(HttpStatusCode.BadRequest, (await host.PostJsonAsync("/api/backup/export", new { path = " " })).Status);
            var (status, export) = await host.PostJsonAsync("/api/backup/export", new { path = folder });
            Assert.Equal(HttpStatusCode.OK, status);
            var file = (string)export!["path"]!;
            Assert.Equal(folder, Path.GetDirectoryName(file));
            // The reported byte count must match the size of the file actually on disk.
            Assert.Equal(new FileInfo(file).Length, (long)export["bytes"]!);
            var listed = (await host.GetJsonAsync("/api/backup/info?path=" + Uri.EscapeDataString(folder)))["backups"]!.AsArray();
            Assert.Equal(file, (string)listed.Single()!["path"]!);

            await host.PostJsonAsync("/api/crates", new { name = "After the backup", trackIds = Array.Empty<long>() });
            Assert.Single((await host.GetJsonAsync("/api/crates")).AsArray());
            (status, _) = await host.PostJsonAsync("/api/backup/restore", new { path = file });
            Assert.Equal(HttpStatusCode.OK, status);

            // The restored library is only checked after a restart. RestartAsync hands back a new
            // host, so the variable is reassigned and disposed in finally rather than held with
            // await using.
            host = await host.RestartAsync();
            Assert.Empty((await host.GetJsonAsync("/api/crates")).AsArray());
        }
        finally { await host.DisposeAsync(); }
    }

    [Fact]
    public async Task RestoreRefusesWhatIsNotALibraryAndRemoteCallers()
    {
        await using var host = await TestHost.StartAsync();
        var text = Path.Combine(host.Root, "notes.db");
        File.WriteAllText(text, "not a database at all, just some words to fill a page of text.");
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostJsonAsync("/api/backup/restore", new { path = text })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostJsonAsync("/api/backup/restore", new { path = text + ".missing" })).Status);

        // The request built by host.Remote must get 403 from export even though its path is valid.
        var remote = host.Remote(HttpMethod.Post, "/api/backup/export");
        remote.Content = JsonContent.Create(new { path = host.Root });
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(remote)).StatusCode);
    }
}
