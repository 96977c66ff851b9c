namespace Cylevio.Server.Artwork;

/// <summary>
/// The "Artwork" section of appsettings.json. ArtworkDir and MediaRoot are set by Program, not
/// read from configuration.
/// </summary>
public sealed class ArtworkOptions
{
    /// <summary>MusicBrainz asks every client to name itself and a contact.</summary>
    public string UserAgent { get; set; } = "Cylevio/1.0 (home music server)";
    public string? FanartTvKey { get; set; }
    public string? AcoustIdKey { get; set; }
    /// <summary>Chromaprint's fpcalc; fingerprint lookups are skipped without it.</summary>
    public string? FpcalcPath { get; set; }
    public string ArtworkDir { get; set; } = "";
    public string? MediaRoot { get; set; }
}

/// <summary>Downloaded image bytes and the file extension its content type implies.</summary>
public sealed record FetchedImage(byte[] Data, string Ext);

/// <summary>fanart.tv image URLs for one artist; each is null when it has none.</summary>
public sealed record FanartArt(string? BackdropUrl, string? LogoUrl, string? ThumbUrl);
