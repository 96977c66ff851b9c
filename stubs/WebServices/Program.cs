// Stand-in for the web metadata services Cylevio's ArtworkSources calls (MusicBrainz, the Cover
// Art Archive, Wikipedia, Wikidata, fanart.tv, AcoustID) and the image hosts their answers link
// to. It is not those services: it is an HTTPS proxy on 127.0.0.1 (HTTP CONNECT) that makes its own
// CA at start, writes the CA's certificate to <out>/ca.pem, answers TLS for those hosts with
// certificates from that CA, and computes every answer from data.json and the request. Start the
// server with HTTPS_PROXY=http://127.0.0.1:<port> and SSL_CERT_FILE=<out>/ca.pem.
//
//   dotnet run --project stubs/WebServices -- --port 8899 --out /tmp/webstub
//
// AcoustID fingerprints come from audio it writes itself to <out>/audio/ and runs Debian's fpcalc
// (package libchromaprint-tools) on.
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = int.Parse(Arg("--port") ?? "8899");
var outDir = Path.GetFullPath(Arg("--out") ?? Path.Combine(Path.GetTempPath(), "cylevio-webstub"));
var data = JsonNode.Parse(File.ReadAllText(Arg("--data") ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!;
Directory.CreateDirectory(Path.Combine(outDir, "audio"));

var hosts = new[] { "musicbrainz.org", "coverartarchive.org", "en.wikipedia.org", "www.wikidata.org",
                    "webservice.fanart.tv", "assets.fanart.tv", "api.acoustid.org", "upload.wikimedia.org" };
var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var caReq = new CertificateRequest("CN=Cylevio web services stand-in CA", caKey, HashAlgorithmName.SHA256);
caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
var certs = hosts.ToDictionary(h => h, h => Leaf(h));

// The fingerprints AcoustID knows: fpcalc over audio written from data.json's recipes.
var fingerprints = new List<(int Duration, string Fingerprint, JsonNode Group)>();
foreach (var rg in Arr(data["releaseGroups"]).Where(g => g["audio"] is not null))
{
    var audio = rg["audio"]!;
    var file = Path.Combine(outDir, "audio", (string)audio["file"]!);
    WriteTones(file, Arr(audio["tones"]).Select(t => (double)t).ToArray(), (double)audio["secondsEach"]!);
    var fp = JsonNode.Parse(Run("fpcalc", "-json", file))!;
    fingerprints.Add(((int)Math.Round((double)fp["duration"]!), (string)fp["fingerprint"]!, rg));
}

File.WriteAllText(Path.Combine(outDir, "ca.pem"), ca.ExportCertificatePem());
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"web services stand-in on 127.0.0.1:{port}, CA in {Path.Combine(outDir, "ca.pem")}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => ServeAsync(client));
}

async Task ServeAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        var net = client.GetStream();
        var head = await ReadHeadAsync(net);
        var start = head?.Split("\r\n")[0].Split(' ');
        var host = start is { Length: 3 } && start[0] == "CONNECT" ? start[1].Split(':')[0].ToLowerInvariant() : null;
        if (host is null || !certs.ContainsKey(host))
        {
            await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            return;
        }
        await net.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
        using var tls = new SslStream(net);
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = certs[host],
            ApplicationProtocols = new List<SslApplicationProtocol> { SslApplicationProtocol.Http11 },
        });
        while (await ReadHeadAsync(tls) is { } request)
        {
            // Only the request target is used. The method, the headers and any request body are
            // ignored, so a parameter sent in a POST body is never seen, and a head over 16384
            // characters closes the connection with no reply.
            var target = request.Split("\r\n")[0].Split(' ')[1];
            var (status, type, body) = Answer(host, new Uri("https://" + host + target));
            var reason = status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", _ => "Not Found" };
            await tls.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\n\r\n"));
            await tls.WriteAsync(body);
        }
    }
    catch (Exception ex) when (ex is IOException or SocketException or AuthenticationException) { }
}

(int, string, byte[]) Answer(string host, Uri uri)
{
    var q = System.Web.HttpUtility.ParseQueryString(uri.Query);
    var path = Uri.UnescapeDataString(uri.AbsolutePath);
    var seg = path.Trim('/').Split('/');
    switch (host)
    {
        case "musicbrainz.org" when seg is ["ws", "2", var entity] && q["query"] is { } query:
            return Json(200, Search(entity, query));
        case "musicbrainz.org" when seg is ["ws", "2", var entity, var id]:
            return Lookup(entity, id, (q["inc"] ?? "").Split(' ', '+'));
        case "coverartarchive.org" when seg is [var kind, var id, "front-500"]:
            // Only the front-500 size is answered, unlike the Cover Art Archive, which also serves
            // other sizes and a JSON listing; anything else here gives 404.
            var rg = Arr(data["releaseGroups"]).FirstOrDefault(g => (string)g[kind == "release" ? "release" : "id"]! == id);
            return rg is null ? Json(404, new JsonObject()) : Png(id, rg["cover"]!);
        case "en.wikipedia.org" when path == "/w/api.php":
            var words = Words(q["srsearch"]);
            var hits = Arr(data["wikipedia"]).Where(p => words.Length > 0 && words.All(Words((string)p["title"]!).Contains))
                .Select(p => (JsonNode)new JsonObject { ["ns"] = 0, ["title"] = (string)p["title"]! }).ToArray();
            return Json(200, new JsonObject { ["batchcomplete"] = "", ["query"] = new JsonObject {
                ["searchinfo"] = new JsonObject { ["totalhits"] = hits.Length }, ["search"] = new JsonArray(hits) } });
        case "en.wikipedia.org" when seg is ["api", "rest_v1", "page", "summary", var title]:
            var page = Arr(data["wikipedia"]).FirstOrDefault(p => Same((string)p["title"]!, title.Replace('_', ' ')));
            if (page is null) return Json(404, new JsonObject { ["type"] = "https://mediawiki.org/wiki/HyperSwitch/errors/not_found", ["title"] = "Not found." });
            var file = ((string)page["title"]!).Replace(' ', '_') + ".png";
            var size = page["image"]!;
            return Json(200, new JsonObject
            {
                ["type"] = "standard", ["title"] = (string)page["title"]!,
                ["originalimage"] = new JsonObject { ["source"] = $"https://upload.wikimedia.org/wikipedia/commons/a/ab/{file}", ["width"] = (int)size[0]!, ["height"] = (int)size[1]! },
                ["thumbnail"] = new JsonObject { ["source"] = $"https://upload.wikimedia.org/wikipedia/commons/thumb/a/ab/{file}/320px-{file}", ["width"] = 320, ["height"] = 320 * (int)size[1]! / (int)size[0]! },
            });
        case "www.wikidata.org" when path == "/w/api.php" && q["action"] == "wbgetentities":
            var entities = new JsonObject();
            foreach (var qid in (q["ids"] ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var linked = Arr(data["wikipedia"]).FirstOrDefault(p => (string?)p["wikidata"] == qid)
                          ?? Arr(data["wikipedia"]).FirstOrDefault(p => Arr(data["artists"]).Any(a => (string?)a["wikidata"] == qid && (string?)a["wikipedia"] == (string)p["title"]!));
                entities[qid] = linked is null ? new JsonObject { ["id"] = qid, ["missing"] = "" } : new JsonObject
                {
                    ["type"] = "item", ["id"] = qid,
                    ["sitelinks"] = new JsonObject { ["enwiki"] = new JsonObject { ["site"] = "enwiki", ["title"] = (string)linked["title"]!, ["badges"] = new JsonArray() } },
                };
            }
            return Json(200, new JsonObject { ["entities"] = entities, ["success"] = 1 });
        case "webservice.fanart.tv" when seg is ["v3", "music", var mbid]:
            if (q["api_key"] != (string)data["keys"]!["fanart"]!) return Json(401, new JsonObject { ["status"] = "error", ["error message"] = "Not authorized" });
            var artist = Artist(mbid);
            if (artist?["fanart"] is not JsonObject art) return Json(404, new JsonObject { ["status"] = "error", ["error message"] = "Not found" });
            var found = new JsonObject { ["name"] = (string)artist["name"]!, ["mbid_id"] = mbid };
            foreach (var (kind, dims) in art)
                found[kind] = new JsonArray(new JsonObject { ["id"] = "1", ["url"] = $"https://assets.fanart.tv/fanart/music/{mbid}/{kind}/{Slug((string)artist["name"]!)}-{dims![0]}x{dims[1]}.png", ["likes"] = "3" });
            return Json(200, found);
        case "api.acoustid.org" when path == "/v2/lookup":
            if (q["client"] != (string)data["keys"]!["acoustid"]!) return Json(400, new JsonObject { ["status"] = "error", ["error"] = new JsonObject { ["code"] = 4, ["message"] = "invalid API key" } });
            if (!int.TryParse(q["duration"], out var duration) || string.IsNullOrEmpty(q["fingerprint"]))
                return Json(400, new JsonObject { ["status"] = "error", ["error"] = new JsonObject { ["code"] = 3, ["message"] = "invalid fingerprint" } });
            // A hit here needs the exact same fingerprint string and a duration within 7 seconds,
            // whereas AcoustID matches similar fingerprints. Every hit also gets the fixed score
            // 0.98 and a fresh random id.
            var results = fingerprints.Where(f => f.Fingerprint == q["fingerprint"] && Math.Abs(f.Duration - duration) <= 7)
                .Select(f => (JsonNode)new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["score"] = 0.98,
                    ["releasegroups"] = new JsonArray(new JsonObject { ["id"] = (string)f.Group["id"]! }),
                    ["releases"] = new JsonArray(new JsonObject { ["id"] = (string)f.Group["release"]! }),
                }).ToArray();
            return Json(200, new JsonObject { ["status"] = "ok", ["results"] = new JsonArray(results) });
        // Every image here is a flat single-colour PNG made on request, sized from the address or
        // from data.json, rather than a stored picture.
        case "assets.fanart.tv" or "upload.wikimedia.org":
            var m = Regex.Match(path, @"(\d+)x(\d+)\.png$");
            var wiki = Arr(data["wikipedia"]).FirstOrDefault(p => path.EndsWith(((string)p["title"]!).Replace(' ', '_') + ".png"));
            if (m.Success && host == "assets.fanart.tv") return Png(path, new JsonArray(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)));
            if (wiki is not null && host == "upload.wikimedia.org") return Png(path, path.Contains("/thumb/") ? new JsonArray(320, 320 * (int)wiki["image"]![1]! / (int)wiki["image"]![0]!) : wiki["image"]!);
            return Json(404, new JsonObject());
    }
    return Json(404, new JsonObject { ["error"] = "Not Found" });
}

// MusicBrainz search: the Lucene field:"value" terms ArtworkSources builds, matched case- and
// accent-insensitively on whole names.
JsonNode Search(string entity, string query)
{
    // Only field:"value" terms are read, and any other Lucene syntax is ignored. A query with no
    // such terms therefore matches every entry, where MusicBrainz would search on the words.
    var terms = Regex.Matches(query, @"(\w+):""([^""]*)""").ToDictionary(t => t.Groups[1].Value, t => t.Groups[2].Value);
    bool ArtistFits(JsonNode a) => !terms.TryGetValue("artist", out var n) || Same((string)a["name"]!, n);
    JsonNode Credit(JsonNode g) => new JsonArray(new JsonObject { ["name"] = (string)Artist((string)g["artist"]!)!["name"]!,
        ["artist"] = new JsonObject { ["id"] = (string)g["artist"]!, ["name"] = (string)Artist((string)g["artist"]!)!["name"]! } });
    var groups = Arr(data["releaseGroups"]).Where(g => ArtistFits(Artist((string)g["artist"]!)!)
        && (!terms.TryGetValue(entity == "release" ? "release" : "releasegroup", out var t) || Same((string)g["title"]!, t)));
    JsonArray list = entity switch
    {
        "artist" => new JsonArray(Arr(data["artists"]).Where(ArtistFits).Select(a => (JsonNode)new JsonObject
            { ["id"] = (string)a["id"]!, ["type"] = (string?)a["type"], ["score"] = 100, ["name"] = (string)a["name"]! }).ToArray()),
        "release" => new JsonArray(groups.Select(g => (JsonNode)new JsonObject
        {
            ["id"] = (string)g["release"]!, ["score"] = 100, ["title"] = (string)g["title"]!, ["artist-credit"] = Credit(g),
            ["release-group"] = new JsonObject { ["id"] = (string)g["id"]!, ["title"] = (string)g["title"]! },
        }).ToArray()),
        _ => new JsonArray(groups.Select(g => (JsonNode)new JsonObject
            { ["id"] = (string)g["id"]!, ["score"] = 100, ["title"] = (string)g["title"]!, ["artist-credit"] = Credit(g) }).ToArray()),
    };
    var key = entity switch { "artist" => "artists", "release" => "releases", _ => "release-groups" };
    // Every hit scores 100 and nothing is paged: count is the whole list and offset is always 0,
    // unlike MusicBrainz, which ranks hits with varying scores and pages long results.
    return new JsonObject { ["created"] = DateTime.UtcNow.ToString("o"), ["count"] = list.Count, ["offset"] = 0, [key] = list };
}

(int, string, byte[]) Lookup(string entity, string id, string[] inc)
{
    if (!Guid.TryParse(id, out _)) return Json(400, new JsonObject { ["error"] = "Invalid mbid." });
    if (entity == "artist" && Artist(id) is { } a)
    {
        var o = new JsonObject { ["id"] = id, ["name"] = (string)a["name"]!, ["type"] = (string?)a["type"], ["gender"] = (string?)a["gender"] };
        if (inc.Contains("genres")) o["genres"] = Genres(a);
        var rels = new JsonArray();
        if (inc.Contains("artist-rels"))
            foreach (var m in Arr(a["members"]))
                rels.Add(new JsonObject { ["type"] = "member of band", ["direction"] = "backward",
                    ["artist"] = new JsonObject { ["id"] = (string)m!, ["name"] = (string)Artist((string)m!)!["name"]! } });
        if (inc.Contains("url-rels"))
        {
            if (a["wikipedia"] is { } wp) rels.Add(new JsonObject { ["type"] = "wikipedia", ["url"] = new JsonObject { ["resource"] = "https://en.wikipedia.org/wiki/" + Uri.EscapeDataString(((string)wp!).Replace(' ', '_')) } });
            if (a["wikidata"] is { } wd) rels.Add(new JsonObject { ["type"] = "wikidata", ["url"] = new JsonObject { ["resource"] = "https://www.wikidata.org/wiki/" + (string)wd! } });
        }
        if (inc.Contains("artist-rels") || inc.Contains("url-rels")) o["relations"] = rels;
        return Json(200, o);
    }
    if (entity == "release-group" && Arr(data["releaseGroups"]).FirstOrDefault(g => (string)g["id"]! == id) is { } rg)
    {
        var o = new JsonObject { ["id"] = id, ["title"] = (string)rg["title"]!, ["first-release-date"] = (string?)rg["firstReleaseDate"] };
        if (inc.Contains("genres")) o["genres"] = Genres(rg);
        return Json(200, o);
    }
    return Json(404, new JsonObject { ["error"] = "Not Found" });
}

JsonNode? Artist(string id) => Arr(data["artists"]).FirstOrDefault(a => (string)a["id"]! == id);

JsonArray Genres(JsonNode e) => new(Arr(e["genres"]).Select(g => (JsonNode)new JsonObject
    { ["name"] = (string)g["name"]!, ["count"] = (int)g["count"]!, ["id"] = Guid.NewGuid().ToString(), ["disambiguation"] = "" }).ToArray());

static IEnumerable<JsonNode> Arr(JsonNode? n) => n is JsonArray a ? a.Select(x => x!) : Enumerable.Empty<JsonNode>();

// Names compare as words: case, accents and punctuation aside.
static string[] Words(string? s)
{
    var folded = new string((s ?? "").Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();
    return Regex.Split(folded, @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();
}

static bool Same(string a, string b) => Words(a).SequenceEqual(Words(b));

static string Slug(string s) => string.Join("-", Words(s));

static (int, string, byte[]) Json(int status, JsonNode body) => (status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body.ToJsonString()));

// A plain PNG of the asked size, its colour taken from the address so each image differs.
static (int, string, byte[]) Png(string key, JsonNode size)
{
    int w = (int)size[0]!, h = (int)size[1]!;
    var rgb = SHA256.HashData(Encoding.UTF8.GetBytes(key));
    var raw = new byte[(w * 3 + 1) * h];
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < 3; c++) raw[y * (w * 3 + 1) + 1 + x * 3 + c] = rgb[c];
    using var z = new MemoryStream();
    using (var zs = new ZLibStream(z, CompressionLevel.Fastest)) zs.Write(raw);
    using var png = new MemoryStream();
    png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
    var ihdr = new byte[13];
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
    ihdr[8] = 8; ihdr[9] = 2;
    Chunk(png, "IHDR", ihdr);
    Chunk(png, "IDAT", z.ToArray());
    Chunk(png, "IEND", Array.Empty<byte>());
    return (200, "image/png", png.ToArray());
}

static void Chunk(Stream s, string type, byte[] body)
{
    var typed = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
    var len = new byte[4];
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(len, body.Length);
    s.Write(len);
    s.Write(typed);
    uint crc = 0xFFFFFFFF;
    foreach (var b in typed)
    {
        crc ^= b;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
    }
    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(len, ~crc);
    s.Write(len);
}

// 16-bit mono WAV at 11025 Hz: each tone (with its fifth) for secondsEach seconds.
static void WriteTones(string path, double[] tones, double secondsEach)
{
    const int rate = 11025;
    var per = (int)(rate * secondsEach);
    var samples = new short[per * tones.Length];
    for (int i = 0; i < samples.Length; i++)
    {
        var f = tones[i / per];
        samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * f * i / rate) + 4000 * Math.Sin(2 * Math.PI * f * 1.5 * i / rate));
    }
    using var w = new BinaryWriter(File.Create(path));
    w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
    w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
    w.Write("data"u8); w.Write(samples.Length * 2);
    foreach (var s in samples) w.Write(s);
}

static string Run(string exe, params string[] args)
{
    var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var a in args) psi.ArgumentList.Add(a);
    using var p = Process.Start(psi)!;
    var output = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return output;
}

X509Certificate2 Leaf(string host)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var req = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName(host);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    using var cert = req.Create(ca, ca.NotBefore, ca.NotAfter, RandomNumberGenerator.GetBytes(12));
    using var withKey = cert.CopyWithPrivateKey(key);
    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
}

static async Task<string?> ReadHeadAsync(Stream s)
{
    var sb = new StringBuilder();
    var one = new byte[1];
    while (!sb.ToString().EndsWith("\r\n\r\n"))
    {
        if (await s.ReadAsync(one) == 0) return null;
        sb.Append((char)one[0]);
        if (sb.Length > 16384) return null;
    }
    return sb.ToString();
}

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
