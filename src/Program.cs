#if WINDOWS
using System.Windows.Forms;
#endif
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cylevio.Server.Api;
using Cylevio.Server.Artwork;
using Cylevio.Server.Core;
using Cylevio.Server.Data;
using Cylevio.Server.Discovery;
using Cylevio.Server.Scanning;

namespace Cylevio.Server;

// Entry point. `--console` runs the server headless (Kestrel as the main thread, Ctrl+C to
// stop). Otherwise a system-tray app context runs the host. A named mutex guarantees a
// single instance.
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The flag is removed so the host's own configuration parser never receives it.
        var appArgs = args
            .Where(a => !a.Equals("--console", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (args.Contains("--console", StringComparer.OrdinalIgnoreCase))
        {
            // Console mode returns before the mutex, so it can run alongside a tray instance and
            // only fails if the port is already bound.
            BuildApp(appArgs).Run();
            return 0;
        }

        // The Global\ prefix makes the mutex span all sessions, so a second user's login cannot
        // start a second server.
        using var mutex = new Mutex(true, @"Global\CYLEVIO_singleton_9f21c4", out bool first);
        // A second launch exits quietly with code 0 and does nothing else.
        if (!first) return 0;   // already running

#if WINDOWS
        ApplicationConfiguration.Initialize();
        using var ctx = new TrayApplicationContext(appArgs);
        Application.Run(ctx);
#else
        // There is no tray outside Windows: the same host runs headless.
        BuildApp(appArgs).Run();
#endif
        return 0;
    }

    /// <summary>
    /// portOverride takes precedence over the saved port; without it the port comes from
    /// SettingsStore.
    /// </summary>
    internal static WebApplication BuildApp(string[] args, int? portOverride = null)
    {
        // Dapper maps snake_case columns to PascalCase properties (e.g. album_artist →
        // AlbumArtist). Process-global; set once before any query runs.
        Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;

        // ContentRoot defaults to the process working directory, which isn't the install dir
        // when launched from a shortcut / Start menu / another shell. Resolve it from where
        // appsettings.json lives next to the running exe (walking up a few levels for a
        // portable install), so wwwroot/config resolve wherever you double-click.
        bool argRoot = args.Any(a => a.StartsWith("--contentRoot",
            StringComparison.OrdinalIgnoreCase));
        // Passing --contentRoot lets the command line decide, so resolution is skipped.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = argRoot ? null : ResolveContentRoot(),
        });

        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
        });

        // A relative DatabasePath resolves against the content root, not the working directory.
        var dbPath = Path.GetFullPath(
            builder.Configuration["Library:DatabasePath"] ?? "data/library.db",
            builder.Environment.ContentRootPath);
        var dataDir = Path.GetDirectoryName(dbPath)!;
        Directory.CreateDirectory(dataDir);

        // Persisted settings. Loaded BEFORE services are built / the listener binds, since
        // they carry the port.
        var settings = new SettingsStore(dataDir);
        var boundPort = portOverride ?? settings.Load().Port;
        builder.WebHost.UseUrls($"http://0.0.0.0:{boundPort}");

        // Singleton services
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<ServerControl>();

        // Apply any pending restore BEFORE we open the database, then init schema and seed
        // library roots from configuration.
        BackupService.ApplyPendingRestore(dbPath);

        // Init runs after the pending restore so the schema check applies to the restored file.
        var db = new Database(dbPath);
        db.Init();
        builder.Services.AddSingleton(db);
        builder.Services.AddSingleton(new BackupService(dbPath));
        builder.Services.AddSingleton(new ThumbnailCache(dataDir));
        builder.Services.AddSingleton<LibraryRepository>();
        builder.Services.AddSingleton<SearchRepository>();
        builder.Services.AddSingleton<ScanService>();
        builder.Services.AddSingleton<PlaybackHub>();

        // Library enrichment. Configuration: "Artwork" section (appsettings.json).
        var artworkOpts = builder.Configuration.GetSection("Artwork").Get<ArtworkOptions>()
                          ?? new ArtworkOptions();
        artworkOpts.ArtworkDir = Path.Combine(dataDir, "artwork");   // managed by the app
        // Only the first configured library root becomes the artwork media root; it is null when
        // no roots exist.
        artworkOpts.MediaRoot = builder.Configuration.GetSection("Library:Roots").Get<string[]>()?.FirstOrDefault();
        builder.Services.AddSingleton(artworkOpts);
        builder.Services.AddHttpClient("artwork", c =>
        {
            c.DefaultRequestHeaders.UserAgent.ParseAdd(artworkOpts.UserAgent);
            c.Timeout = TimeSpan.FromSeconds(30);
            c.MaxResponseContentBufferSize = 16 * 1024 * 1024;   // hard fuse against oversized responses
        });
        builder.Services.AddSingleton<EnrichmentGate>();
        builder.Services.AddSingleton<ArtworkEnricher>();        // background image enricher
        builder.Services.AddSingleton<TagEnricher>();            // embedded-tag lyrics/credits
        builder.Services.AddSingleton<PhotoEnricher>();
        builder.Services.AddSingleton<ArtistPhotoStore>();

        // Our own mDNS responder: answers <host>.local on every LAN interface and nothing
        // else (see MdnsResponder).
        builder.Services.AddHostedService<MdnsResponder>();

        // This device's discovery identity. Singleton, also run as a hosted service.
        builder.Services.AddSingleton<DiscoveryService>();
        // The factory reuses the singleton, so injected callers and the hosted lifecycle share one
        // DiscoveryService instead of two.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DiscoveryService>());

        // DataProtection key-ring persisted to data/dpkeys so protected values survive
        // restarts.
        builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDir, "dpkeys")));

        // Remote-access license and the gate itself.
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<RemoteAuth>();
        builder.Services.AddSingleton<TailscaleService>();
        builder.Services.AddSingleton<RemoteAccessGate>();

        var app = builder.Build();

        // Behind the tailnet sidecar, the local proxy terminates the Tailscale connection and
        // forwards to 127.0.0.1 — so every TsNet request arrives FROM LOOPBACK. Without this,
        // RemoteAccessGate would classify the whole tailnet as "local" and bypass its own
        // gating. With it, 127.0.0.1 is trusted only as the X-Forwarded-For proxy.
        var fwd = new ForwardedHeadersOptions
        {
            ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto,
            ForwardLimit = 1,
        };
        // The default known networks and proxies are cleared, leaving loopback as the only source
        // whose forwarding headers are honoured.
        fwd.KnownNetworks.Clear();
        fwd.KnownProxies.Clear();
        fwd.KnownProxies.Add(System.Net.IPAddress.Loopback);
        fwd.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);
        // Forwarded headers must be applied before the gate so it sees the real client address.
        app.UseForwardedHeaders(fwd);
        app.UseMiddleware<RemoteAccessGate>();

        app.UseWebSockets();

        // No-cache on shell files only; everything else gets default caching.
        app.Use(async (ctx, next) =>
        {
            var p = ctx.Request.Path.Value ?? "";
            // no-cache still allows caching but forces revalidation, so a rebuilt shell is picked
            // up on the next load.
            if (p == "/" || p.EndsWith(".html") || p.EndsWith(".js") || p.EndsWith(".css") || p.EndsWith(".webmanifest"))
                ctx.Response.OnStarting(() => { ctx.Response.Headers["Cache-Control"] = "no-cache"; return Task.CompletedTask; });
            await next();
        });

        // Versioned service worker: sw.js is delivered with its cache name stamped from a
        // fingerprint of the shell files (see ShellVersion below), so a rebuilt app rotates
        // the shell cache.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path == "/sw.js")
            {
                var webRoot = app.Environment.WebRootPath ?? Path.Combine(app.Environment.ContentRootPath, "wwwroot");
                var swFile = Path.Combine(webRoot, "sw.js");
                // When sw.js is absent the request falls through and ends in the normal 404.
                if (File.Exists(swFile))
                {
                    var body = (await File.ReadAllTextAsync(swFile)).Replace("__SHELL_VERSION__", ShellVersion(webRoot));
                    ctx.Response.ContentType = "text/javascript; charset=utf-8";
                    ctx.Response.Headers["Cache-Control"] = "no-cache";
                    await ctx.Response.WriteAsync(body);
                    return;
                }
            }
            await next();
        });

        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.MapApi();
        app.MapRemote();

        app.Map("/ws", async (HttpContext ctx, PlaybackHub hub, IHostApplicationLifetime life) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            // The socket loop ends when the client disconnects or when the app shuts down,
            // whichever comes first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, life.ApplicationStopping);
            await hub.HandleSocketAsync(socket, linked.Token);
        });

        // Renderer that plays through this host's own speakers.
        var hub = app.Services.GetRequiredService<PlaybackHub>();
        // The renderer factory resolves its dependencies from the built container, so it must be
        // registered after Build.
        hub.RegisterServerZone("Server output",
            (zone, h) => new Cylevio.Server.Playback.ServerZoneRenderer(
                zone, h,
                app.Services.GetRequiredService<LibraryRepository>(),
                app.Services.GetRequiredService<ILogger<Cylevio.Server.Playback.ServerZoneRenderer>>()));

        // Configured library roots → library_root rows
        var roots = builder.Configuration.GetSection("Library:Roots").Get<string[]>() ?? Array.Empty<string>();
        db.SeedRoots(roots);

        // Kick off an initial scan in the background.
        app.Services.GetRequiredService<ScanService>().StartScanAsync();

        app.Logger.LogInformation("Cylevio server starting. DB: {Db}", dbPath);
        return app;
    }

    // Directory that contains appsettings.json / wwwroot, independent of the CWD.
    // Walks up from the exe so a portable layout (any wrapping folder) still resolves.
    private static string? ResolveContentRoot()
    {
        var dir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        // Up to eight levels are checked, covering the exe's folder and seven parents.
        for (int i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++, dir = Directory.GetParent(dir)?.FullName)
        {
            if (Directory.Exists(Path.Combine(dir, "wwwroot")) &&
                File.Exists(Path.Combine(dir, "appsettings.json")))
                return dir;
        }
        return null;   // fall back to normal host resolution
    }

    // Cheap fingerprint of the frontend shell files (name, size, last write time), used as
    // the service worker's cache version. Changes whenever the shell is rebuilt.
    internal static string ShellVersion(string webRoot)
    {
        var s = "";
        foreach (var f in new[] { "app.js", "index.html", "styles.css" })
        {
            var fi = new FileInfo(Path.Combine(webRoot, f));
            // Missing files add nothing to the string, so an absent shell still yields a stable
            // version.
            if (fi.Exists) s += $"{f}:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}|";
        }
        var h = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s)));
        // 12 hex digits keep 48 bits of the SHA-1, giving names like "shell-3fa9c01b2d4e".
        return "shell-" + h[..12].ToLowerInvariant();
    }
}
