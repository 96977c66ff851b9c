/*
 * Registers the server's whole HTTP surface as minimal-API routes: library browsing, search, play
 * queues, audio streaming, artwork, favourites, crates, settings, LAN discovery, backups, photo
 * editing and background enrichment jobs. Handlers receive their services through parameter
 * injection, ask the repositories or job objects for data, and map rows to JSON through the shared
 * DTO helpers at the bottom. Routes that change the host first check RemoteAccessGate.IsLocal on
 * the caller's address and answer 403 for anyone else. Audio and image files share one path: check
 * existence with SafeExists, open a read-only stream, and pick a MIME type from the extension.
 * MapApi is meant to run once at startup.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;
using Cylevio.Server.Artwork;
using Cylevio.Server.Core;
using Cylevio.Server.Data;
using Cylevio.Server.Discovery;
using Cylevio.Server.Scanning;

namespace Cylevio.Server.Api;

/// <summary>Minimal-API surface the SPA talks to.</summary>
public static class ApiEndpoints
{
    public static void MapApi(this WebApplication app)
    {
        // The tuple from GetStats is deconstructed into locals with the JSON key names, so the
        // anonymous object serialises as artists, albums, tracks, totalMs and totalBytes.
        app.MapGet("/api/stats", (LibraryRepository repo) =>
        {
            var (artists, albums, tracks, totalMs, totalBytes) = repo.GetStats();
            return Results.Json(new { artists, albums, tracks, totalMs, totalBytes });
        });

        // System info shown on the About page. Browsers can't see any of this
        // about the host machine, so the SPA fetches it from here instead.
        app.MapGet("/api/about", () => Results.Json(new
        {
            computerName = Environment.MachineName,
            os = OperatingSystem.IsWindows() ? "Windows"
               : OperatingSystem.IsLinux() ? "Linux"
               : OperatingSystem.IsMacOS() ? "macOS" : "Unknown",
            osArch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString(),
            osDetail = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0",
        }));

        // The dashboard object is passed straight to the serialiser; its shape is whatever
        // GetDashboard returns.
        app.MapGet("/api/dashboard", (LibraryRepository repo) => Results.Json(repo.GetDashboard()));

        // Paged grid — returns the library in size-limited chunks (virtual scroll).
        app.MapGet("/api/albums", (LibraryRepository repo, int? offset, int? limit) =>
            Results.Json(repo.GetAlbums(offset ?? 0, Clamp(limit, 500, 100000)).Select(AlbumDto)));

        // Single-album lookup: a missing id gives 404 rather than a null body, so the client can
        // tell "gone" from "empty".
        app.MapGet("/api/albums/{id:long}", (long id, LibraryRepository repo) =>
        {
            var a = repo.GetAlbum(id);
            return a is null ? Results.NotFound() : Results.Json(AlbumDto(a));
        });

        // An unknown album id is not checked here, so the reply is whatever GetTracksByAlbum
        // returns for it.
        app.MapGet("/api/albums/{id:long}/tracks", (long id, LibraryRepository repo) =>
            Results.Json(repo.GetTracksByAlbum(id).Select(TrackDto)));

        // Same paging scheme as albums, but with a default page of 1000. Example: no limit gives
        // Clamp(null, 1000, 100000) = 1000, and offset defaults to 0.
        app.MapGet("/api/artists", (LibraryRepository repo, int? offset, int? limit) =>
            Results.Json(repo.GetArtists(offset ?? 0, Clamp(limit, 1000, 100000)).Select(ArtistDto)));

        app.MapGet("/api/artists/{id:long}", (long id, LibraryRepository repo) =>
        {
            var a = repo.GetArtist(id);
            return a is null ? Results.NotFound() : Results.Json(ArtistDto(a));
        });

        // Albums are mapped through the same AlbumDto as the grid, so both views get one JSON
        // shape.
        app.MapGet("/api/artists/{id:long}/albums", (long id, LibraryRepository repo) =>
            Results.Json(repo.GetAlbumsByArtist(id).Select(AlbumDto)));

        // Search — resolves the hits to artist, album and track rows.
        app.MapGet("/api/search", (string q, LibraryRepository lib, SearchRepository search) =>
        {
            // A blank or whitespace query skips the search and returns the same three keys with
            // empty arrays, so the client can always read all three lists.
            if (string.IsNullOrWhiteSpace(q))
                return Results.Json(new { artists = Array.Empty<object>(), albums = Array.Empty<object>(), tracks = Array.Empty<object>() });

            // The search index returns typed hits, asked for with a limit of 20. Each hit carries
            // only a type string and an id, so the rows are loaded from the library afterwards.
            var hits = search.Search(q, 20);
            // Hits are split by their type string. A hit whose type is none of artist, album or
            // track is dropped.
            var artistIds = hits.Where(h => h.Type == "artist").Select(h => h.Id).ToList();
            var albumIds = hits.Where(h => h.Type == "album").Select(h => h.Id).ToList();
            var trackIds = hits.Where(h => h.Type == "track").Select(h => h.Id).ToList();
            // Artists and albums are fetched one id at a time, and any id no longer in the library
            // is filtered out, so stale index entries never reach the client. Tracks are fetched
            // in one batch call.
            return Results.Json(new
            {
                artists = artistIds.Select(lib.GetArtist).Where(x => x is not null).Select(x => ArtistDto(x!)),
                albums = albumIds.Select(lib.GetAlbum).Where(x => x is not null).Select(x => AlbumDto(x!)),
                tracks = lib.GetTracksByIds(trackIds).Select(TrackDto),
            });
        });

        // The queue a client should load, plus the index to start playing at.
        app.MapGet("/api/queue/album/{id:long}", (long id, LibraryRepository repo) =>
            Results.Json(new { items = repo.GetTracksByAlbum(id).Select(TrackDto), startIndex = 0 }));

        // The whole artist's tracks become the queue, and playback starts at the first one.
        app.MapGet("/api/queue/artist/{id:long}", (long id, LibraryRepository repo) =>
            Results.Json(new { items = repo.GetTracksByArtist(id).Select(TrackDto), startIndex = 0 }));

        // Queue for one track: a track with an album gets its whole album as the queue, positioned
        // at that track. A track without an album gets a one-item queue.
        app.MapGet("/api/queue/track/{id:long}", (long id, LibraryRepository repo) =>
        {
            var track = repo.GetTrack(id);
            if (track is null) return Results.NotFound();
            if (track.AlbumId is null)
                return Results.Json(new { items = new[] { TrackDto(track) }, startIndex = 0 });

            var items = repo.GetTracksByAlbum(track.AlbumId.Value);
            // FindIndex gives -1 if the track is not in the album's list. Math.Max(0, -1) turns
            // that into 0, so playback starts at the album's first track instead of an invalid
            // index.
            var startIndex = items.FindIndex(t => t.Id == id);
            return Results.Json(new { items = items.Select(TrackDto), startIndex = Math.Max(0, startIndex) });
        });

        // Streams the audio file from the path stored for the track. A missing row, a missing file
        // or a path that makes File.Exists throw all answer 404.
        app.MapGet("/api/stream/{id:long}", (long id, LibraryRepository repo) =>
        {
            var path = repo.GetTrackPath(id);
            if (path is null || !SafeExists(path)) return Results.NotFound();
            // enableRangeProcessing lets the framework honour HTTP Range requests, which players
            // use for seeking. FileShare.Read lets other readers, such as a scan, open the same
            // file at the same time.
            return Results.File(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read),
                contentType: AudioMime(Path.GetExtension(path)), enableRangeProcessing: true);
        });

        // Album art defaults to a 400-pixel request when no size is given. A null from
        // ResolveAlbumArt becomes 404 inside ServeArtFile.
        app.MapGet("/api/art/album/{id:long}", (long id, int? size, LibraryRepository repo, ThumbnailCache thumbs, HttpContext ctx) =>
            ServeArtFile(ResolveAlbumArt(id, size ?? 400, repo, thumbs), ctx));

        // Artist art: a type other than "thumb" serves the stored asset file as is, with no
        // thumbnailing. A missing type counts as "thumb".
        app.MapGet("/api/art/artist/{id:long}", (long id, string? type, int? size, LibraryRepository repo, ThumbnailCache thumbs, HttpContext ctx) =>
        {
            type ??= "thumb";
            if (type != "thumb")
                return ServeArtFile(repo.GetArtistAssetPath(id, type), ctx);

            // The artist's own thumb asset first, else the art of a
            // representative album.
            var thumbAsset = repo.GetArtistAssetPath(id, "thumb");
            // Serves a resized copy of the artist's own thumb asset. If GetOrCreate returns null,
            // the original file is served instead.
            if (thumbAsset is not null && SafeExists(thumbAsset))
                return ServeArtFile(thumbs.GetOrCreate(thumbAsset, size ?? 400) ?? thumbAsset, ctx);

            // If there is no usable thumb asset, the art of a representative album goes through
            // the album art path. An artist with neither gets 404.
            var rep = repo.GetArtistRepresentativeAlbumId(id);
            return rep is null ? Results.NotFound() : ServeArtFile(ResolveAlbumArt(rep.Value, size ?? 400, repo, thumbs), ctx);
        });

        // Reports the scan service's current status object, so the client can poll scan progress
        // after starting one.
        app.MapGet("/api/scan/status", (ScanService scan) => Results.Json(scan.Status));
        app.MapGet("/api/diagnostics", (LibraryRepository repo) => Results.Json(repo.GetDiagnostics()));
        app.MapGet("/api/duplicates", (LibraryRepository repo) => Results.Json(repo.GetDuplicates()));

        // Favourites + play history
        app.MapPost("/api/favourite", (FavouriteRequest body, LibraryRepository repo) =>
        {
            // Only "track" and "album" are accepted as types. Anything else is rejected before the
            // repository sees it.
            if (body.Type != "track" && body.Type != "album")
                return Results.BadRequest(new { error = "type must be 'track' or 'album'" });
            repo.SetFavourite(body.Type, body.Id, body.Value);
            return Results.Json(new { ok = true });
        });

        // Both favourite lists come back in one reply, each mapped to the same DTO shape used
        // everywhere else.
        app.MapGet("/api/favourites", (LibraryRepository repo) => Results.Json(new
        {
            albums = repo.GetFavouriteAlbums().Select(AlbumDto),
            tracks = repo.GetFavouriteTracks().Select(TrackDto),
        }));

        // Play history defaults to 200 entries and is capped at 2000. Example: limit=5000 gives
        // Clamp(5000, 200, 2000) = 2000.
        app.MapGet("/api/history", (LibraryRepository repo, int? limit) =>
            Results.Json(new { items = repo.GetPlayHistory(Clamp(limit, 200, 2000)).Select(TrackDto) }));

        // Crates (user playlists) + AutoDJ playlist generation
        app.MapGet("/api/crates", (LibraryRepository repo) =>
            Results.Json(repo.GetCrates().Select(cr => new
            {
                id = cr.Id, name = cr.Name, trackCount = cr.TrackCount, updatedAt = cr.UpdatedAt,
                coverTrackId = cr.CoverTrackId,
                coverUrl = cr.CoverAlbumId is not null ? $"/api/art/album/{cr.CoverAlbumId}" : null,
            })));

        // Crate names are trimmed, so a name of only spaces counts as empty and gets 400. A
        // missing track list creates an empty crate.
        app.MapPost("/api/crates", (CreateCrateRequest body, LibraryRepository repo) =>
        {
            var name = (body.Name ?? "").Trim();
            if (name.Length == 0)
                return Results.BadRequest(new { error = "Enter a name for the crate." });
            var id = repo.CreateCrate(name, body.TrackIds ?? Array.Empty<long>());
            return Results.Json(new { id, name });
        });

        // GetCrate returns the crate and its tracks together. A null crate means the id is
        // unknown, and the reply is 404.
        app.MapGet("/api/crates/{id:long}", (long id, LibraryRepository repo) =>
        {
            var (crate, tracks) = repo.GetCrate(id);
            return crate is null
                ? Results.NotFound()
                : Results.Json(new { id = crate.Id, name = crate.Name, trackCount = crate.TrackCount,
                    coverTrackId = crate.CoverTrackId, tracks = tracks.Select(TrackDto) });
        });

        // Saves the name, the complete track list and the cover track in one call. A null list is
        // sent as empty, which leaves the crate with no tracks, and a false result from
        // UpdateCrate means the crate does not exist.
        app.MapPut("/api/crates/{id:long}", (long id, UpdateCrateRequest body, LibraryRepository repo) =>
        {
            var name = (body.Name ?? "").Trim();
            if (name.Length == 0)
                return Results.BadRequest(new { error = "Enter a name for the crate." });
            return repo.UpdateCrate(id, name, body.TrackIds ?? Array.Empty<long>(), body.CoverTrackId)
                ? Results.Json(new { ok = true })
                : Results.NotFound();
        });

        // The repository's result is passed back unchanged as "added".
        app.MapPost("/api/crates/{id:long}/tracks", (long id, AddCrateTrackRequest body, LibraryRepository repo) =>
            Results.Json(new { added = repo.AddTrackToCrate(id, body.TrackId) }));

        // Duplicate a crate.
        app.MapPost("/api/crates/{id:long}/duplicate", (long id, LibraryRepository repo) =>
        {
            // DuplicateCrate returns a nullable pair. Null means the source crate was not found;
            // otherwise the new crate's id and name are returned so the client can open it.
            var copy = repo.DuplicateCrate(id);
            return copy is null ? Results.NotFound() : Results.Json(new { id = copy.Value.Id, name = copy.Value.Name });
        });

        // Always replies ok, whether or not a crate with that id existed.
        app.MapDelete("/api/crates/{id:long}", (long id, LibraryRepository repo) =>
        {
            repo.DeleteCrate(id);
            return Results.Json(new { ok = true });
        });

        // AutoDJ needs a seed track. Without one the request fails before any playlist is built.
        // The generated crate is returned with the fixed name "AutoDJ", and empty is true when no
        // tracks were chosen.
        app.MapPost("/api/autodj", (AutoDjRequest body, LibraryRepository repo) =>
        {
            if (body.SeedTrackId is null)
                return Results.BadRequest(new { error = "Nothing is playing — start a track first." });
            var (id, count) = repo.BuildAutoDjCrate(body);
            return Results.Json(new { crateId = id, name = "AutoDJ", trackCount = count, empty = count == 0 });
        });

        // Only the port is exposed from the stored settings. The rest of the settings object is
        // not sent.
        app.MapGet("/api/settings", (SettingsStore store) => Results.Json(new { port = store.Load().Port }));

        // Home-network only: changing the bind address means restarting the
        // host, which a remote (VPN) session has no business doing.
        app.MapPost("/api/settings", (PortRequest body, HttpContext ctx, SettingsStore store, ServerControl ctl) =>
        {
            // The locality check runs before validation, so a remote caller gets 403 even for a
            // port that is out of range.
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "The port can only be changed from your home network." }, statusCode: 403);
            // Port range check: 0 or 70000 gives 400, while 8080 is stored.
            if (body.Port is < 1 or > 65535)
                return Results.BadRequest(new { error = "Port must be between 1 and 65535." });

            var settings = store.Load();
            settings.Port = body.Port;
            store.Save(settings);

            // A restart is only scheduled when a handler is attached to OnRestart, and the reply's
            // restarting flag tells the client whether to expect the server to go away.
            var restartEnabled = ctl.OnRestart is not null;
            if (restartEnabled)
                Task.Run(async () => { await Task.Delay(350); ctl.RequestRestart(); });
            return Results.Json(new { port = body.Port, restarting = restartEnabled });
        });

        // Network discovery — who else on the LAN is running Cylevio.
        app.MapGet("/api/peers", (DiscoveryService disco, HttpContext ctx) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Discovery is a home-network feature." }, statusCode: 403);
            // One timestamp is taken before the loop, so every peer's lastSeenMs is measured from
            // the same instant. Example: a peer last seen 1.5 s before now reports 1500.
            var now = DateTime.UtcNow;
            var self = disco.Self;
            return Results.Json(new
            {
                self = new { displayName = self.DisplayName, ip = self.Ip, port = self.Port,
                    version = self.Version, platform = self.Platform, instanceId = self.InstanceId },
                peers = disco.Peers.Select(p => new
                {
                    instanceId = p.InstanceId, displayName = p.DisplayName, ip = p.Ip, port = p.Port,
                    version = p.Version, platform = p.Platform,
                    lastSeenMs = (long)(now - p.LastSeenUtc).TotalMilliseconds,
                }),
            });
        });

        // Reading the discovery settings has no locality check. The machine name is included so
        // the client can show what a null display name falls back to.
        app.MapGet("/api/discovery", (SettingsStore store) =>
        {
            var settings = store.Load();
            return Results.Json(new
            {
                advertise = settings.DiscoveryAdvertise,
                displayName = settings.DiscoveryDisplayName,
                computerName = Environment.MachineName,
            });
        });

        // Home-network only for the same reason as the port: changing how
        // this instance presents itself is a host knob, not something a VPN
        // session should be able to flip.
        app.MapPost("/api/discovery", (DiscoverySettingsRequest body, HttpContext ctx, SettingsStore store) =>
        {
            // Remote callers get 403 and nothing is loaded or saved.
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Discovery can only be changed from your home network." }, statusCode: 403);

            var settings = store.Load();
            // Fields absent from the request are left unchanged. Advertise is only written when
            // the request carries a value.
            if (body.Advertise is { } advertise)
                settings.DiscoveryAdvertise = advertise;
            // A display name of only whitespace clears the setting to null, and any other value is
            // trimmed. Example: "  Den  " is stored as "Den", and "   " is stored as null.
            if (body.DisplayName is not null)
                settings.DiscoveryDisplayName = string.IsNullOrWhiteSpace(body.DisplayName) ? null : body.DisplayName.Trim();
            store.Save(settings);

            return Results.Json(new
            {
                advertise = settings.DiscoveryAdvertise,
                displayName = settings.DiscoveryDisplayName,
                computerName = Environment.MachineName,
            });
        });

        // Backup & restore — copies the library index database.
        app.MapGet("/api/backup/info", (ArtworkOptions art, string? path, HttpContext ctx) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Backups can only be managed from your home network." }, statusCode: 403);
            // The index database file lives in the media root when one is configured. Otherwise it
            // is the bare file name, resolved against the process's working directory.
            var dbPath = string.IsNullOrEmpty(art.MediaRoot) ? "cylevio-index.db" : Path.Combine(art.MediaRoot, "cylevio-index.db");
            return Results.Json(new
            {
                dbPath,
                backups = BackupService.ListBackups(string.IsNullOrWhiteSpace(path) ? dbPath : path)
                    .Select(b => new { name = b.Name, path = b.Path, bytes = b.Bytes, modifiedUtc = b.ModifiedUtc }),
            });
        });

        app.MapPost("/api/backup/export", (BackupRequest body, HttpContext ctx, BackupService bk) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Backups can only be run from your home network." }, statusCode: 403);
            if (string.IsNullOrWhiteSpace(body.Path))
                return Results.BadRequest(new { error = "Enter a destination path." });
            // Export returns a success flag, a message and a size. On success the message is the
            // written path and is returned as "path"; on failure it is prefixed and returned with
            // status 500.
            var (ok, msg, size) = bk.Export(body.Path);
            return ok
                ? Results.Json(new { ok = true, path = msg, bytes = size })
                : Results.Json(new { error = "Backup failed: " + msg }, statusCode: 500);
        });

        app.MapPost("/api/backup/restore", (BackupRequest body, HttpContext ctx, BackupService bk) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Restore can only be run from your home network." }, statusCode: 403);
            if (string.IsNullOrWhiteSpace(body.Path))
                return Results.BadRequest(new { error = "Enter the backup file path." });
            // StageRestore returns a flag and a message. Its message is passed through in both
            // cases, and failure answers 400.
            var (ok, msg) = bk.StageRestore(body.Path);
            return ok ? Results.Json(new { ok = true, message = msg }) : Results.Json(new { error = msg }, statusCode: 400);
        });

        app.MapPost("/api/scan/start", (ScanService scan) =>
        {
            // The scan task is discarded on purpose, so the request returns 202 at once and the
            // client follows progress through /api/scan/status.
            _ = scan.StartScanAsync();
            return Results.Accepted();
        });

        // Server-side artwork enrichment
        app.MapGet("/api/enrich/status", (ArtworkEnricher e) => Results.Json(e.Status));
        // Start returns false when the job cannot begin. The 409 message picks the first matching
        // reason: a running scan, then another enrichment job, else this job already running.
        app.MapPost("/api/enrich/start", (ArtworkEnricher e) => e.Start()
            ? Results.Accepted()
            : Results.Conflict(new { error = e.BlockedByScan ? "Library is scanning — try again shortly"
                : e.BlockedByOther ? "Another enrichment job is running" : "already running" }));
        app.MapPost("/api/enrich/cancel", (ArtworkEnricher e) => { e.Cancel(); return Results.Accepted(); });

        // Online tag completion
        app.MapGet("/api/tags/status", (TagEnricher e) => Results.Json(e.Status));
        // Same start contract as artwork enrichment: 202 when started, 409 with the first blocking
        // reason otherwise.
        app.MapPost("/api/tags/start", (TagEnricher e) => e.Start()
            ? Results.Accepted()
            : Results.Conflict(new { error = e.BlockedByScan ? "Library is scanning — try again shortly"
                : e.BlockedByOther ? "Another enrichment job is running" : "already running" }));
        app.MapPost("/api/tags/cancel", (TagEnricher e) => { e.Cancel(); return Results.Accepted(); });

        // Genre tags
        app.MapGet("/api/albums/{id:long}/tags", (long id, LibraryRepository repo) => Results.Json(repo.GetTagsFor("album", id)));
        app.MapGet("/api/artists/{id:long}/tags", (long id, LibraryRepository repo) => Results.Json(repo.GetTagsFor("artist", id)));

        // Artist photos — automatically fetched, or uploaded
        app.MapGet("/api/photos/available", (PhotoEnricher e) => Results.Json(new { available = e.ArtworkReady() }));
        app.MapGet("/api/photos/status", (PhotoEnricher e) => Results.Json(e.Status));
        // Photo enrichment adds one more blocking reason, checked before the others: no artwork is
        // available yet.
        app.MapPost("/api/photos/start", (PhotoEnricher e) => e.Start()
            ? Results.Accepted()
            : Results.Conflict(new { error = e.BlockedNoArtwork ? "Please use Find missing artwork first"
                : e.BlockedByScan ? "Library is scanning — try again shortly"
                : e.BlockedByOther ? "Another enrichment job is running" : "already running" }));
        app.MapPost("/api/photos/cancel", (PhotoEnricher e) => { e.Cancel(); return Results.Accepted(); });

        app.MapGet("/api/photos/list", (LibraryRepository repo) =>
            Results.Json(new
            {
                artists = repo.GetAllArtistsForPhotos().Select(a => new
                {
                    id = a.Id, name = a.Name, hasPhoto = a.HasPhoto,
                    source = a.Source, sourceUrl = a.SourceUrl,
                }),
            }));

        // The database entry is removed first, and the file is then deleted if it exists. A failed
        // file delete is ignored, and "removed" reports only whether the repository returned a
        // path.
        app.MapDelete("/api/photos/{id:long}", (long id, HttpContext ctx, LibraryRepository repo) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Editing photos is only allowed from your home network." }, statusCode: 403);
            var removed = repo.DeleteArtistPhotoAny(id);
            if (removed is not null)
            {
                try { if (File.Exists(removed)) File.Delete(removed); }
                catch { /* best effort */ }
            }
            return Results.Json(new { removed = removed is not null });
        });

        app.MapPost("/api/photos/{id:long}/upload", async (long id, HttpContext ctx, LibraryRepository repo, ArtistPhotoStore store) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Editing photos is only allowed from your home network." }, statusCode: 403);
            // The form is only read when the request has a form content type. Otherwise it is
            // rejected with 400 before any body is parsed.
            if (!ctx.Request.HasFormContentType)
                return Results.BadRequest(new { error = "Expected a file upload." });
            var form = await ctx.Request.ReadFormAsync();
            // The part named "file" is preferred. Any first uploaded file is accepted as a
            // fallback, and a zero-length file is rejected.
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file is null || file.Length == 0)
                return Results.BadRequest(new { error = "No file received." });

            var artist = repo.GetArtist(id);
            if (artist is null) return Results.NotFound(new { error = "Unknown artist." });

            // The upload is buffered fully into memory, because SaveThumbAsync takes a byte array.
            // RequestAborted stops the copy if the client disconnects.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms, ctx.RequestAborted);
            var (src, error) = await store.SaveThumbAsync(id, artist.Name, ms.ToArray(), ctx.RequestAborted);
            if (src is null)
                return Results.Json(new { error }, statusCode: 400);

            // The old thumb path is read before SetArtistPhoto replaces it, so the previous file
            // can be deleted afterwards. The case-insensitive comparison keeps a save that reused
            // the same path from deleting the new photo.
            var oldPath = repo.GetArtistAssetPath(id, "thumb");
            repo.SetArtistPhoto(id, src, null, "local", null);
            if (oldPath is not null && !string.Equals(oldPath, src, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
            {
                try { File.Delete(oldPath); } catch { /* best effort */ }
            }
            return Results.Json(new { ok = true });
        });

        // Manual URL entry by the user is the consent.
        app.MapPost("/api/photos/{id:long}/url", async (long id, PhotoUrlRequest body, HttpContext ctx, LibraryRepository repo, ArtistPhotoStore store) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Editing photos is only allowed from your home network." }, statusCode: 403);
            var artist = repo.GetArtist(id);
            if (artist is null) return Results.NotFound(new { error = "Unknown artist." });

            // The download returns either bytes or an error message. Only then does the artist
            // lookup's result feed into the save, so a failed download never changes the stored
            // photo.
            var (bytes, error) = await store.DownloadAsync(body.Url, ctx.RequestAborted);
            if (bytes is null)
                return Results.Json(new { error }, statusCode: 400);

            var (src, error2) = await store.SaveThumbAsync(id, artist.Name, bytes, ctx.RequestAborted);
            if (src is null)
                return Results.Json(new { error = error2 }, statusCode: 400);

            var oldPath = repo.GetArtistAssetPath(id, "thumb");
            // Source "url" is recorded together with the trimmed address, so the photo list can
            // show where the image came from.
            repo.SetArtistPhoto(id, src, null, "url", body.Url?.Trim());
            if (oldPath is not null && !string.Equals(oldPath, src, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
            {
                try { File.Delete(oldPath); } catch { /* best effort */ }
            }
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/photos/copy", async (PhotoCopyRequest body, HttpContext ctx, LibraryRepository repo, ArtistPhotoStore store) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Editing photos is only allowed from your home network." }, statusCode: 403);
            // Copying an entry onto itself is refused before any file is read.
            if (body.FromId == body.ToId)
                return Results.BadRequest(new { error = "Pick a different entry to copy to." });

            var dst = repo.GetArtist(body.ToId);
            if (dst is null) return Results.NotFound(new { error = "Unknown target artist." });

            // The source must have a thumb path that exists on disk. Its bytes are re-saved
            // through SaveThumbAsync as a new file for the target, instead of pointing both
            // artists at one file.
            var srcPath = repo.GetArtistAssetPath(body.FromId, "thumb");
            if (srcPath is null || !File.Exists(srcPath))
                return Results.BadRequest(new { error = "That entry has no photo to copy." });

            byte[] srcBytes;
            try { srcBytes = await File.ReadAllBytesAsync(srcPath, ctx.RequestAborted); }
            catch { return Results.Json(new { error = "Couldn't read the source photo." }, statusCode: 500); }

            var (src, error) = await store.SaveThumbAsync(body.ToId, dst.Name, srcBytes, ctx.RequestAborted);
            if (src is null)
                return Results.Json(new { error }, statusCode: 400);

            var oldPath = repo.GetArtistAssetPath(body.ToId, "thumb");
            repo.SetArtistPhoto(body.ToId, src, null, "copied", null);
            if (oldPath is not null && !string.Equals(oldPath, src, StringComparison.OrdinalIgnoreCase) && File.Exists(oldPath))
            {
                try { File.Delete(oldPath); } catch { /* best effort */ }
            }
            return Results.Json(new { ok = true });
        });

        // Removes every artist photo entry and then deletes each returned file, best effort. The
        // count reflects the entries removed, even if some file deletions failed.
        app.MapPost("/api/photos/clear", (HttpContext ctx, LibraryRepository repo) =>
        {
            if (!RemoteAccessGate.IsLocal(ctx.Connection.RemoteIpAddress))
                return Results.Json(new { error = "Editing photos is only allowed from your home network." }, statusCode: 403);
            var removed = repo.DeleteAllArtistPhotos();
            foreach (var path in removed)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch { /* best effort */ }
            }
            return Results.Json(new { removed = removed.Count });
        });

        // Music folders
        app.MapGet("/api/roots", (LibraryRepository repo) => Results.Json(repo.GetRoots()));
        // Adding a music folder requires the directory to exist on this machine. Each successful
        // add starts a new scan and returns 202 straight away.
        app.MapPost("/api/roots", (RootRequest body, LibraryRepository repo, ScanService scan) =>
        {
            if (!Directory.Exists(body.Path)) return Results.BadRequest(new { error = "Path not found or unreachable" });
            repo.AddRoot(body.Path);
            _ = scan.StartScanAsync();
            return Results.Accepted();
        });

        // Any request that matches no route above gets index.html, so client-side routes of the
        // single-page app load on refresh or direct links.
        app.MapFallbackToFile("index.html");
    }

    /// <summary>
    /// These wrappers give the Dtos helpers method-group forms that Select can take directly.
    /// </summary>
    private static object AlbumDto(AlbumRow a) => Dtos.Album(a);
    private static object ArtistDto(ArtistRow a) => Dtos.Artist(a);
    private static object TrackDto(TrackRow t) => Dtos.Track(t);

    /// <summary>
    /// A missing value takes the default, and the result is then forced into 1..max. Example:
    /// Clamp(0, 500, 100000) = 1 and Clamp(250000, 500, 100000) = 100000.
    /// </summary>
    private static int Clamp(int? value, int dflt, int max) => Math.Clamp(value ?? dflt, 1, max);

    /// Album art: the cached folder cover's thumbnail, else a thumbnail of the
    /// track's own embedded picture.
    private static string? ResolveAlbumArt(long albumId, int size, LibraryRepository repo, ThumbnailCache thumbs)
    {
        // A folder cover on disk wins. A null thumbnail result falls back to serving the full-size
        // cover file.
        var cover = repo.GetAlbumCoverPath(albumId);
        if (cover is not null && SafeExists(cover))
            return thumbs.GetOrCreate(cover, size) ?? cover;
        // Without a cover, the embedded picture of the chosen source track is thumbnailed. The
        // result is null when the album has no source track, and GetOrCreateEmbedded may return
        // null too, which ends in 404.
        var trackPath = repo.GetAlbumArtSourceTrackPath(albumId);
        return trackPath is null ? null : thumbs.GetOrCreateEmbedded(trackPath, size);
    }

    private static IResult ServeArtFile(string? path, HttpContext ctx)
    {
        if (path is null || !SafeExists(path)) return Results.NotFound();
        // The cache header is only set when a file is found, so 404s are not cached. max-age 86400
        // is one day, and immutable tells browsers not to revalidate within it.
        ctx.Response.Headers.CacheControl = "public, max-age=86400, immutable";
        return Results.File(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read),
            contentType: ImageMime(Path.GetExtension(path)));
    }

    private static bool SafeExists(string path)
    {
        // Any exception from File.Exists, for example a malformed path, is treated as "not found",
        // so callers answer 404 instead of failing the request.
        try { return File.Exists(path); } catch { return false; }
    }

    /// <summary>
    /// Extensions are lower-cased first, so ".FLAC" maps to audio/flac. A missing or unknown
    /// extension gets the generic binary type.
    /// </summary>
    private static string AudioMime(string ext) => ext.ToLowerInvariant() switch
    {
        ".flac" => "audio/flac",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".m4a" => "audio/mp4",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// ".jpg" and ".jpeg" share one type. Any other image extension is served as
    /// application/octet-stream.
    /// </summary>
    private static string ImageMime(string ext) => ext.ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };
}
