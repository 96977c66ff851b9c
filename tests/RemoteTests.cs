/*
 * Tests remote access: password setup, login and logout from the home network, refusal of a
 * made-up licence key, shutting out remote callers while no licence is held, and
 * RemoteAccessGate.IsLocal's address rules. Each test starts its own host, since they change
 * settings.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Cylevio.Server.Core;

namespace Cylevio.Server.Tests;

public class RemoteTests
{
    [Fact]
    public async Task PasswordLoginAndLogoutFromTheHomeNetwork()
    {
        await using var host = await TestHost.StartAsync();
        var status = await host.GetJsonAsync("/api/remote/status");
        Assert.True((bool)status["lan"]!);
        Assert.False((bool)status["licensed"]!);

        // A five-character password is refused and a six-character one accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.PostJsonAsync("/api/remote/password", new { password = "12345" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await host.PostJsonAsync("/api/remote/password", new { password = "123456" })).Status);
        Assert.True((bool)(await host.GetJsonAsync("/api/remote/status"))["hasPassword"]!);

        // A wrong password gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.PostJsonAsync("/api/remote/login", new { password = "654321" })).Status);
        var login = await host.Http.PostAsJsonAsync("/api/remote/login", new { password = "123456" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // Login sets exactly one session cookie, marked httponly. Logout resets the same cookie to
        // an empty value.
        var cookie = login.Headers.GetValues("Set-Cookie").Single();
        Assert.StartsWith("octo_sess=", cookie);
        Assert.Contains("httponly", cookie);

        var logout = await host.Http.PostAsync("/api/remote/logout", null);
        Assert.Contains("octo_sess=;", logout.Headers.GetValues("Set-Cookie").Single());
        Assert.Equal(HttpStatusCode.OK, (await host.Http.PostAsync("/api/remote/disable", null)).StatusCode);
        Assert.False((bool)(await host.GetJsonAsync("/api/remote/status"))["enabled"]!);
    }

    [Fact]
    public async Task AMadeUpKeyIsRefusedAndLeavesTheSettingsAlone()
    {
        await using var host = await TestHost.StartAsync();
        // The file's text is read first; the refused key must leave it exactly as it was.
        var settings = File.ReadAllText(Path.Combine(host.Root, "data", "settings.json"));
        var (status, _) = await host.PostJsonAsync("/api/remote/activate", new { licenseKey = "eyJwIjoiY3lsZXZpby1yZW1vdGUifQ.c2lnbmF0dXJl", password = "123456" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal(settings, File.ReadAllText(Path.Combine(host.Root, "data", "settings.json")));
        Assert.False((bool)(await host.GetJsonAsync("/api/remote/status"))["licensed"]!);
    }

    [Fact]
    public async Task RemoteCallersAreShutOutWithoutALicence()
    {
        await using var host = await TestHost.StartAsync();
        await host.PostJsonAsync("/api/remote/password", new { password = "123456" });
        // Remote access is switched on through SettingsStore with Load, change, Save, so no
        // licence is held while it is enabled.
        var s = host.App.Services.GetRequiredService<SettingsStore>();
        var on = s.Load();
        on.RemoteAccessEnabled = true;
        s.Save(on);

        // Remote requests get 403 for reads, for a settings POST and even for the remote status.
        // The port from the refused POST is never saved.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(host.Remote(HttpMethod.Get, "/api/stats"))).StatusCode);
        var post = host.Remote(HttpMethod.Post, "/api/settings");
        post.Content = JsonContent.Create(new { port = 9000 });
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(post)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.Http.SendAsync(host.Remote(HttpMethod.Get, "/api/remote/status"))).StatusCode);
        Assert.NotEqual(9000, s.Load().Port);
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("::1", true)]
    [InlineData("10.1.2.3", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.20", true)]
    [InlineData("169.254.3.4", true)]
    [InlineData("fe80::1", true)]
    [InlineData("fd12:3456::1", true)]
    [InlineData("::ffff:192.168.1.20", true)]
    [InlineData("100.64.1.2", false)]
    [InlineData("8.8.8.8", false)]
    [InlineData("2001:db8::1", false)]
    public void OnlyHomeNetworkAddressesAreLocal(string ip, bool local) =>
        Assert.Equal(local, RemoteAccessGate.IsLocal(IPAddress.Parse(ip)));

    [Fact]
    public void NoAddressIsNotLocal() => Assert.False(RemoteAccessGate.IsLocal(null));
}
