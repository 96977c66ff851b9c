/*
 * Registers the remote-access HTTP endpoints: status, licence activation, password change,
 * disable, login/logout, and Tailscale query and serve toggling. Each call that changes settings
 * or Tailscale first checks the caller's address with RemoteAccessGate.IsLocal and answers 403
 * with a fixed message otherwise; status, login, logout and the Tailscale query have no such
 * check. Settings changes load the current settings from SettingsStore, change fields and save the
 * whole object back. Login hands out a RemoteAuth session token in the cookie named by
 * RemoteAccessGate.SessionCookie.
 */
using Cylevio.Server.Core;

namespace Cylevio.Server.Api;

/// <summary>
/// Web remote access: the licence activation and the password gate that lock the remote down until
/// the user has a licence and chosen a password. The activate / change-password / disable calls
/// only make sense from the host machine or the LAN, never from a remote browser.
/// </summary>
public static class RemoteEndpoints
{
    /// <summary>
    /// Judged only by the connection's remote IP address; what counts as local is decided by
    /// RemoteAccessGate.IsLocal.
    /// </summary>
    static bool IsLan(HttpContext ctx) => RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress);
    static IResult LanOnly() => Results.Json(new { error = "This can only be changed from your home network." }, statusCode: 403);

    public static void MapRemote(this WebApplication app)
    {
        // The lan flag tells the client whether the LAN-only calls below would be accepted from
        // this same connection.
        app.MapGet("/api/remote/status", (HttpContext ctx, SettingsStore store, LicenseService lic, RemoteAuth auth) =>
            Results.Json(new
            {
                enabled = store.Current.RemoteAccessEnabled,
                licensed = lic.IsLicensed,
                issuedTo = lic.IssuedTo,
                hasPassword = auth.HasPassword,
                lan = IsLan(ctx)
            }));

        app.MapPost("/api/remote/activate", (ActivateRequest body, HttpContext ctx, SettingsStore store, LicenseService lic) =>
        {
            if (!IsLan(ctx)) return LanOnly();

            // On success the verifier's reason is passed back in the reply; on failure only a
            // fixed message is sent.
            var (ok, reason) = lic.Verify(body.LicenseKey);
            if (!ok) return Results.BadRequest(new { error = "That licence key isn't valid." });

            // The licence and the new access password are set together.
            if (string.IsNullOrWhiteSpace(body.Password) || body.Password.Length < 6)
                return Results.BadRequest(new { error = "Choose a password of at least 6 characters." });

            // Activation stores the trimmed key, the password hash and the enabled flag in one
            // save, then refreshes the licence service with that same trimmed key so its in-memory
            // state matches what was stored.
            var s = store.Load();
            s.RemoteLicense = body.LicenseKey.Trim();
            s.RemotePasswordHash = RemoteAuth.HashPassword(body.Password);
            s.RemoteAccessEnabled = true;
            store.Save(s);
            lic.Refresh(s.RemoteLicense);

            return Results.Json(new { ok = true, reason });
        });

        app.MapPost("/api/remote/password", (PasswordRequest body, HttpContext ctx, SettingsStore store) =>
        {
            if (!IsLan(ctx)) return LanOnly();
            // Same rule as activation: a null, blank or whitespace-only password is refused, as is
            // one under 6 characters, so "abc12" fails and "abc123" passes.
            if (string.IsNullOrWhiteSpace(body.Password) || body.Password.Length < 6)
                return Results.BadRequest(new { error = "Choose a password of at least 6 characters." });

            var s = store.Load();
            s.RemotePasswordHash = RemoteAuth.HashPassword(body.Password);
            store.Save(s);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/remote/disable", (HttpContext ctx, SettingsStore store) =>
        {
            if (!IsLan(ctx)) return LanOnly();
            var s = store.Load();
            // Only the enabled flag is cleared; the stored licence key and password hash stay in
            // the settings.
            s.RemoteAccessEnabled = false;
            store.Save(s);
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/remote/login", (LoginRequest body, HttpContext ctx, RemoteAuth auth) =>
        {
            // A missing password is passed on as an empty string.
            if (!auth.VerifyPassword(body.Password ?? ""))
                return Results.Json(new { error = "Wrong password." }, statusCode: 401);

            // The token is issued for 90 days and the cookie expires at the same time; Secure is
            // set only when the request came over HTTPS, so the cookie is still sent over plain
            // HTTP.
            ctx.Response.Cookies.Append(RemoteAccessGate.SessionCookie, auth.IssueSession(TimeSpan.FromDays(90)), new CookieOptions
            {
                HttpOnly = true,
                Secure = ctx.Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Expires = DateTimeOffset.UtcNow.AddDays(90),
                Path = "/"
            });
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/remote/logout", (HttpContext ctx) =>
        {
            // Removes the session cookie from the browser.
            ctx.Response.Cookies.Delete(RemoteAccessGate.SessionCookie);
            return Results.Json(new { ok = true });
        });

        // Tailscale — turns public access on/off.
        app.MapGet("/api/remote/tailscale", (TailscaleService ts) => Results.Json(ts.Query()));

        app.MapPost("/api/remote/tailscale/serve", (HttpContext ctx, TailscaleService ts) =>
        {
            if (!IsLan(ctx)) return LanOnly();
            // The success flag and message from the Tailscale service are passed straight through
            // to the client.
            var (ok, msg) = ts.Serve();
            return Results.Json(new { ok, message = msg });
        });

        app.MapPost("/api/remote/tailscale/unserve", (HttpContext ctx, TailscaleService ts) =>
        {
            if (!IsLan(ctx)) return LanOnly();
            var (ok, msg) = ts.Unserve();
            return Results.Json(new { ok, message = msg });
        });
    }

    /// <summary>
    /// Request bodies bound from JSON for the activate, login and password calls.
    /// </summary>
    public record ActivateRequest(string LicenseKey, string Password);
    public record LoginRequest(string Password);
    public record PasswordRequest(string Password);
}
