namespace Cylevio.Server.Scanning;

/// <summary>Artwork files that sit beside the music, matched in any letter case.</summary>
public static class AssetResolver
{
    private static readonly string[] CoverNames = { "folder", "cover", "front" };
    private static readonly string[] CoverExts = { ".jpg", ".jpeg", ".png" };

    /// <summary>The album folder's folder / cover / front image (in that order of preference), or null.</summary>
    public static string? ResolveAlbumCover(string albumDir)
    {
        var files = FilesIn(albumDir);
        foreach (var name in CoverNames)
            foreach (var ext in CoverExts)
                if (Find(files, name + ext) is { } hit) return hit;
        return null;
    }

    /// <summary>The artist folder's folder.jpg, backdrop.jpg and logo.png; each null when absent.</summary>
    public static (string? thumb, string? backdrop, string? logo) ResolveArtist(string artistFolder)
    {
        var files = FilesIn(artistFolder);
        return (Find(files, "folder.jpg"), Find(files, "backdrop.jpg"), Find(files, "logo.png"));
    }

    private static string[] FilesIn(string dir)
    {
        try { return Directory.GetFiles(dir); } catch { return Array.Empty<string>(); }
    }

    private static string? Find(string[] files, string fileName) =>
        files.FirstOrDefault(f => Path.GetFileName(f).Equals(fileName, StringComparison.OrdinalIgnoreCase));
}
