using System.Net;
using System.Net.Sockets;

namespace Cylevio.Server.Core;

/// <summary>
/// In front of every request. Home-network callers pass. A remote caller is refused (403) until
/// remote access is switched on, licensed and has a password; past that it may load the web shell,
/// read /api/remote/status and log in, and everything else needs a valid session cookie (401).
/// </summary>
public sealed class RemoteAccessGate : IMiddleware
{
    public const string SessionCookie = "octo_sess";

    private readonly SettingsStore _settings;
    private readonly LicenseService _license;
    private readonly RemoteAuth _auth;

    public RemoteAccessGate(SettingsStore settings, LicenseService license, RemoteAuth auth)
    {
        _settings = settings;
        _license = license;
        _auth = auth;
    }

    public async Task InvokeAsync(HttpContext ctx, RequestDelegate next)
    {
        if (IsLocal(ctx.Connection.RemoteIpAddress)) { await next(ctx); return; }

        var s = _settings.Current;
        if (!s.RemoteAccessEnabled || !_license.IsLicensed || !_auth.HasPassword)
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { error = "Remote access isn't enabled on this server." });
            return;
        }

        var path = ctx.Request.Path;
        // The shell is everything that is not the API or the playback socket.
        bool open = path.Equals("/api/remote/status", StringComparison.OrdinalIgnoreCase)
                 || path.Equals("/api/remote/login", StringComparison.OrdinalIgnoreCase)
                 || !(path.StartsWithSegments("/api") || path.StartsWithSegments("/ws"));
        if (open || _auth.ValidateSession(ctx.Request.Cookies[SessionCookie]))
        {
            await next(ctx);
            return;
        }

        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await ctx.Response.WriteAsJsonAsync(new { error = "Please log in." });
    }

    /// <summary>
    /// Loopback, private IPv4 (10/8, 172.16/12, 192.168/16), link-local (169.254/16, fe80::/10),
    /// IPv6 unique-local (fc00::/7), and the IPv4-mapped forms of these. Tailscale's 100.64/10 is
    /// remote: the tailnet proxy arrives over loopback and ForwardedHeaders restores the real peer.
    /// </summary>
    public static bool IsLocal(IPAddress? ip)
    {
        if (ip is null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        var b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return b[0] == 10
                || (b[0] == 172 && (b[1] & 0xF0) == 16)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC;
        return false;
    }
}
