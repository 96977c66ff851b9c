namespace Cylevio.Server.Core;

/// <summary>
/// State for a zone — one independent listening group: its queue, position, playback
/// mode and volume, with helpers to move through the queue.
/// </summary>
public sealed class ZoneSession
{
    public required string ZoneId { get; init; }
    public required string Name { get; set; }
    public required ZoneKind Kind { get; init; }
    public List<long> Queue { get; set; } = new();
    public int Index { get; set; }
    public bool Shuffle { get; set; }
    public RepeatMode Repeat { get; set; }
    public PlayState State { get; set; }
    public long PositionMs { get; set; }
    public int Volume { get; set; } = 80;
    public long Version { get; set; }
    public long SeekNonce { get; set; }

    /// <summary>
    /// This is a field, not a property, unlike the rest of the state.
    /// </summary>
    public long LastRecordedTrackId;

    /// <summary>
    /// Returns null for an empty queue or an Index out of range, so callers never have to
    /// bounds-check.
    /// </summary>
    public long? CurrentTrackId => (Queue.Count > 0 && Index >= 0 && Index < Queue.Count) ? Queue[Index] : null;

    /// <summary>ID of the track that comes after the current one, respecting repeat (All/One) and wrap-around.</summary>
    public long? NextTrackId
    {
        get
        {
            if (Queue.Count == 0) return null;
            // Repeat One yields the current track, or null when Index is out of range.
            if (Repeat == RepeatMode.One) return CurrentTrackId;
            // An Index below -1 would make this throw; Advance and Previous keep Index in range.
            if (Index < Queue.Count - 1) return Queue[Index + 1];
            if (Repeat == RepeatMode.All) return Queue[0];
            return null;
        }
    }

    /// <summary>
    /// Advances to the next track. Returns false if there is no valid next
    /// one (end of the queue without wrap). fromEnded=true: Repeat One restarts the current track.
    /// </summary>
    public bool Advance(bool fromEnded)
    {
        if (Queue.Count == 0) return false;
        // A manual skip (fromEnded=false) under Repeat One moves on like normal play instead of
        // restarting.
        if (Repeat == RepeatMode.One && fromEnded) { PositionMs = 0; return true; }
        if (Index < Queue.Count - 1) { Index++; PositionMs = 0; return true; }
        if (Repeat == RepeatMode.All) { Index = 0; PositionMs = 0; return true; }
        return false;
    }

    public void Previous()
    {
        if (Queue.Count == 0) return;
        // At the first track with no wrap, Index stays 0 but the position still resets, so the
        // current track restarts.
        if (Index > 0) Index--;
        else if (Repeat == RepeatMode.All) Index = Queue.Count - 1;
        PositionMs = 0;
    }
}
