namespace Cylevio.Server.Artwork;

/// <summary>
/// Single-flight latch: at most one concurrent metadata-enrichment run of any kind.
/// </summary>
public sealed class EnrichmentGate
{
    /// <summary>
    /// 1 while a run holds the latch, 0 when it is free.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Only the caller that flips 0 to 1 gets true. Every other caller is refused.
    /// </summary>
    public bool TryEnter() => Interlocked.CompareExchange(ref _busy, 1, 0) == 0;
    /// <summary>
    /// Any caller can clear the latch, so Exit must be paired only with a successful TryEnter.
    /// </summary>
    public void Exit() => Interlocked.Exchange(ref _busy, 0);
    public bool Busy => Volatile.Read(ref _busy) == 1;
}
