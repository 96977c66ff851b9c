/*
 * Tests the server's /api/remote/tailscale endpoints against a scripted tailscale executable found
 * under a stubs directory. Each test runs through WithTailscale. It holds a process-wide lock
 * because PATH and TAILSCALE_STUB_STATE are shared process environment variables. It then starts a
 * host, seeds the stub's backend state, runs the test body and restores PATH.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Cylevio.Server.Tests;

/// <summary>Through stubs/tailscale, the stand-in for the Tailscale CLI, put on PATH by each test.</summary>
public class TailscaleTests
{
    /// <summary>
    /// Resolved once at type initialization, so a missing stubs directory makes every test in the
    /// class fail.
    /// </summary>
    private static readonly string Stubs = FindStubs();
    private static readonly SemaphoreSlim PathLock = new(1, 1);

    private static string FindStubs()
    {
        // Walks up from the build output directory toward the filesystem root, so the lookup works
        // at any output depth.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "tailscale"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs/tailscale");
    }

    /// <summary>Runs the body with the stand-in on PATH (or not) and a fresh state file in that backend state.</summary>
    private static async Task WithTailscale(bool onPath, string backend, Func<TestHost, Task> body)
    {
        // Taken before PATH is read, so the saved value is never one that another test has
        // prefixed; it is released in the finally block.
        await PathLock.WaitAsync();
        var path = Environment.GetEnvironmentVariable("PATH")!;
        await using var host = await TestHost.StartAsync();
        try
        {
            // The state file lives under the host's own root, so each test starts from a new file.
            Environment.SetEnvironmentVariable("TAILSCALE_STUB_STATE", Path.Combine(host.Root, "tailscale.json"));
            if (onPath) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
            // Runs the stub as "stub-state Running" (for example) and waits for it to exit, so the
            // state file is written before the body queries the endpoint.
            if (onPath) System.Diagnostics.Process.Start(Path.Combine(Stubs, "tailscale"), "stub-state " + backend).WaitForExit();
            await body(host);
        }
        finally
        {
            // Runs even if the body throws, so later tests see the original PATH.
            Environment.SetEnvironmentVariable("PATH", path);
            PathLock.Release();
        }
    }

    /// <summary>
    /// The stub is not put on PATH here, so the endpoint reports installed as false.
    /// </summary>
    [Fact]
    public Task WithoutTheCliNothingIsInstalled() => WithTailscale(false, "Running", async host =>
        Assert.False((bool)(await host.GetJsonAsync("/api/remote/tailscale"))["installed"]!));

    [Fact]
    public Task ServeAndUnserveOnARunningTailnet() => WithTailscale(true, "Running", async host =>
    {
        var ts = await host.GetJsonAsync("/api/remote/tailscale");
        Assert.True((bool)ts["connected"]!);
        Assert.Equal("https://cylevio-host.tail1234.ts.net", (string)ts["url"]!);
        Assert.Equal("100.101.102.103", (string)ts["tailnetIPv4"]!);
        Assert.False((bool)ts["served"]!);

        Assert.True((bool)(await host.PostJsonAsync("/api/remote/tailscale/serve", null)).Body!["ok"]!);
        Assert.True((bool)(await host.GetJsonAsync("/api/remote/tailscale"))["served"]!);
        Assert.True((bool)(await host.PostJsonAsync("/api/remote/tailscale/unserve", null)).Body!["ok"]!);
        Assert.False((bool)(await host.GetJsonAsync("/api/remote/tailscale"))["served"]!);

        // Repeats the serve call as a remote request, which the server refuses with 403.
        var remote = await host.Http.SendAsync(host.Remote(HttpMethod.Post, "/api/remote/tailscale/serve"));
        Assert.Equal(HttpStatusCode.Forbidden, remote.StatusCode);
    });

    [Fact]
    public Task NeedsLoginGivesTheLoginUrl() => WithTailscale(true, "NeedsLogin", async host =>
    {
        var ts = await host.GetJsonAsync("/api/remote/tailscale");
        Assert.False((bool)ts["connected"]!);
        Assert.StartsWith("https://login.tailscale.com/", (string)ts["loginUrl"]!);
    });

    [Fact]
    public Task AStoppedDaemonIsInstalledButNotRunning() => WithTailscale(true, "Stopped", async host =>
    {
        var ts = await host.GetJsonAsync("/api/remote/tailscale");
        Assert.True((bool)ts["installed"]!);
        Assert.False((bool)ts["daemonRunning"]!);
    });
}
