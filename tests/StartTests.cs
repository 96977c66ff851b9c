using System.Net;
using System.Text.Json.Nodes;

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
        Assert.Equal("Linux", (string)about["os"]!);
    }

    [Fact]
    public async Task ServiceWorkerIsStampedAndUnknownPathsGetTheShell()
    {
        await using var host = await TestHost.StartAsync();
        var sw = await host.Http.GetAsync("/sw.js");
        var body = await sw.Content.ReadAsStringAsync();
        Assert.DoesNotContain("__SHELL_VERSION__", body);
        Assert.Contains("shell-", body);
        Assert.Equal("no-cache", sw.Headers.CacheControl!.ToString());

        var page = await host.Http.GetStringAsync("/albums/12");
        Assert.Contains("<title>Cylevio</title>", page);
    }

    [Fact]
    public async Task SettingsSaveANewPortWithoutRestartingAndRefusePortZero()
    {
        await using var host = await TestHost.StartAsync();
        var (status, body) = await host.PostJsonAsync("/api/settings", new { port = 9123 });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False((bool)body!["restarting"]!);
        Assert.Equal(9123, (int)(await host.GetJsonAsync("/api/settings"))["port"]!);

        (status, _) = await host.PostJsonAsync("/api/settings", new { port = 0 });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(9123, (int)(await host.GetJsonAsync("/api/settings"))["port"]!);
    }
}
