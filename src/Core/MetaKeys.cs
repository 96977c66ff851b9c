namespace Cylevio.Server.Core;

/// <summary>
/// Non-tag facts about an item, stored in the <c>item_meta</c> table. These are events and assets
/// that have nothing to do with the audio file itself, so they don't belong in the genre/kind/
/// gender vocabulary.
/// </summary>
public static class MetaKeys
{
    /// <summary>
    /// When this track's artwork was last checked against the enrichment sources. Written even when
    /// nothing was found, so the custom-select artwork queue can ask for tracks that have *never*
    /// been enriched without re-hitting the network for ones that simply have no art to offer.
    /// </summary>
    public const string ArtworkEnrichedAt = "artwork_enriched_at";
}
