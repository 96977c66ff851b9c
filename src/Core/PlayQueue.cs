namespace Cylevio.Server.Core;

/// <summary>
/// The playback transport state machine: shuffle/repeat and previous/next over
/// a list of track ids.
/// </summary>
public sealed class PlayQueue
{
    readonly List<long> _order;
    /// <summary>
    /// _natural keeps the original order so shuffle can be turned off again; _order is what
    /// playback walks, and Index points into it.
    /// </summary>
    readonly List<long> _natural;

    public PlayQueue(IEnumerable<long> trackIds, int startIndex = 0)
    {
        _natural = trackIds.ToList();
        _order = new List<long>(_natural);
        // Index is clamped to a valid position, and to 0 for an empty queue; Current checks Count
        // so it never reads past the end.
        Index = Math.Clamp(startIndex, 0, Math.Max(0, _order.Count - 1));
    }

    public int Index { get; private set; }
    public bool Shuffle { get; private set; }
    public RepeatMode Repeat { get; set; }
    public int Count => _order.Count;

    public long? Current => _order.Count == 0 ? null : _order[Index];

    /// <summary>Advance; returns the track now current, or null when playback should end.</summary>
    public long? Next()
    {
        if (_order.Count == 0) return null;
        // Repeat One replays the same track and never advances, even at the end of the queue.
        if (Repeat == RepeatMode.One) return _order[Index];
        if (Index < _order.Count - 1) { Index++; return _order[Index]; }
        if (Repeat == RepeatMode.All) { Index = 0; return _order[Index]; }
        return null; // end of queue, repeat off
    }

    public long? Previous()
    {
        if (_order.Count == 0) return null;
        if (Index > 0) { Index--; return _order[Index]; }
        if (Repeat == RepeatMode.All) { Index = _order.Count - 1; return _order[Index]; }
        // With repeat off, Previous on the first track stays put instead of returning null, unlike
        // Next at the end.
        return _order[Index]; // stay on the first track
    }

    /// <summary>Toggle shuffle (Fisher–Yates), keeping the current track current.</summary>
    public void SetShuffle(bool on, Random rng)
    {
        if (on == Shuffle) return;
        var current = Current;
        Shuffle = on;
        if (on)
        {
            _order.Clear();
            _order.AddRange(_natural);
            for (int i = _order.Count - 1; i > 0; i--)
            {
                // Fisher–Yates picks j from 0 to i inclusive; using i instead of i+1 would give a
                // biased shuffle.
                int j = rng.Next(i + 1);
                (_order[i], _order[j]) = (_order[j], _order[i]);
            }
            if (current is { } c)
            {
                // Moving the playing track to the front keeps it current and lets every other
                // track follow before a repeat. Only the first copy of a duplicated id is moved.
                _order.Remove(c);
                _order.Insert(0, c);
                Index = 0;
            }
        }
        else
        {
            _order.Clear();
            _order.AddRange(_natural);
            // Returns to the playing track's natural position; IndexOf returns -1 if it is
            // missing, which is clamped to 0.
            Index = current is { } c2 ? Math.Max(0, _order.IndexOf(c2)) : 0;
        }
    }
}

/// <summary>
/// Off is first, so default(RepeatMode) and unset fields mean no repeat.
/// </summary>
public enum RepeatMode { Off, All, One }

public enum PlayState { Stopped, Playing, Paused }
