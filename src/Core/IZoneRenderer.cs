namespace Cylevio.Server.Core;

/// <summary>
/// The control surface the PlaybackHub drives for the local-file renderer.
/// </summary>
public interface IZoneRenderer
{
    /// <summary>Whether this renderer actually produces sound.</summary>
    bool IsRealAudio { get; }

    /// <summary>
    /// With play false the track is loaded at startPositionMs without starting. Times are in
    /// milliseconds.
    /// </summary>
    void Load(long trackId, string filePath, long startPositionMs, long durationMs, bool play);
    void Resume();
    void Pause();
    void Stop();
    void Seek(long positionMs);
    void SetVolume(int volume);
}
