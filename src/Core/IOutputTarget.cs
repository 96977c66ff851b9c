/*
 * Defines a playback output with an id, a name and its capabilities, which is told asynchronously
 * to load and play a track from a start offset, pause, resume, stop, or set its volume.
 */
namespace Cylevio.Server.Core;

/// <summary>
/// The renderer abstraction.
/// </summary>
public interface IOutputTarget
{
    string Id { get; }
    string Name { get; }
    OutputCapabilities Capabilities { get; }

    Task LoadAndPlayAsync(long trackId, long startPositionMs, CancellationToken ct);
    Task PauseAsync(CancellationToken ct);
    Task ResumeAsync(CancellationToken ct);
    Task StopAsync(CancellationToken ct);
    Task SetVolumeAsync(int level0to100, CancellationToken ct);
}
