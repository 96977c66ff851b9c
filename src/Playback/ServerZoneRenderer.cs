/*
 * Plays a zone's current track through an NAudio output device, or, when there is no device or the
 * file can't be opened, advances a simulated position from the system tick clock. All control
 * calls and a 400 ms timer tick share state under one lock. Load starts a track, and ticks do
 * nothing while no track is set. Each tick reports the position to the hub and signals the end of
 * a track once, so the hub can advance the queue. Both hub calls are made after the lock is
 * released.
 */
using System;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using Cylevio.Server.Core;
using Cylevio.Server.Data;

namespace Cylevio.Server.Playback;

/// <summary>
/// Headless zone renderer. Drives real audio through the host's audio device when one
/// exists (NAudio), otherwise emulates playback on a clock — either way <see cref="PlaybackHub"/>
/// receives position/end events so the queue advances.
/// </summary>
public sealed class ServerZoneRenderer : IZoneRenderer, IDisposable
{
    private readonly ZoneSession _zone;
    private readonly PlaybackHub _hub;
    private readonly ILogger _log;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Probed once at construction, so a device attached later is not used.
    /// </summary>
    private readonly bool _deviceAvailable;
    private readonly object _gate = new();

    // Real output (when a device exists). Disposed on track change.
    private bool _realActive;
    /// <summary>
    /// Recreated on every Load and released on every Stop.
    /// </summary>
    private WaveOutEvent? _output;
    private MediaFoundationReader? _reader;

    // Headless clock emulation.
    private long _trackId;
    private long _durationMs;
    private bool _playing;
    private bool _ended;
    /// <summary>
    /// Position at the last anchor point. While playing, position is this base plus the ticks
    /// elapsed since _simStartTick. For example, a Load at 5000 ms followed by 2000 ms of play
    /// reports 7000.
    /// </summary>
    private long _simBaseMs;
    private long _simStartTick;
    /// <summary>
    /// Kept on a 0 to 1 scale so each new output starts at the current volume.
    /// </summary>
    private float _volume = 0.8f;

    public ServerZoneRenderer(ZoneSession zone, PlaybackHub hub, LibraryRepository lib, ILogger<ServerZoneRenderer> log)
    {
        _zone = zone;
        _hub = hub;
        _log = log;
        _deviceAvailable = ProbeDevice();
        // Fires on thread-pool threads every 400 ms, which is why Tick takes the lock.
        _timer = new System.Threading.Timer(_ => Tick(), null,
            TimeSpan.FromMilliseconds(400), TimeSpan.FromMilliseconds(400));
    }

    public bool IsRealAudio => _deviceAvailable;

    private static bool ProbeDevice()
    {
        try { return WaveOut.DeviceCount > 0; } catch { return false; }
    }

    public void Load(long trackId, string filePath, long startPositionMs, long durationMs, bool play)
    {
        lock (_gate)
        {
            // The previous track's output is released before any state changes.
            DisposeOutput();
            _trackId = trackId;
            _durationMs = durationMs;
            _ended = false;
            _playing = play;
            _realActive = false;

            if (_deviceAvailable)
            {
                try
                {
                    _reader = new MediaFoundationReader(filePath);
                    _output = new WaveOutEvent();
                    _output.Init(_reader);
                    _output.Volume = _volume;
                    // The start position is applied before Play so playback begins there.
                    if (startPositionMs > 0) _reader.CurrentTime = TimeSpan.FromMilliseconds(startPositionMs);
                    if (play) _output.Play();
                    _realActive = true;
                    // Returning here skips the clock anchoring below.
                    return;
                }
                catch (Exception ex)
                {
                    _log.LogDebug(ex, "Real audio load failed; using clock for {Path}", filePath);
                    // On failure this track falls back to the clock, which is anchored after the
                    // device block.
                    DisposeOutput();
                    _realActive = false;
                }
            }

            // Headless/clock path.
            _simBaseMs = startPositionMs;
            _simStartTick = Environment.TickCount64;
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _playing = true;
            // Real output resumes from its own position. The clock path restarts elapsed time from
            // now on top of the base that Pause saved.
            if (_realActive) _output?.Play();
            else _simStartTick = Environment.TickCount64;
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Elapsed time is folded into the base before _playing is cleared, because
            // SimPosLocked reads _playing.
            if (_realActive) _output?.Pause();
            else _simBaseMs = SimPosLocked();
            _playing = false;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            DisposeOutput();
            _playing = false;
            // A track id of 0 makes Tick return early, so no positions or end events follow a
            // stop.
            _trackId = 0;
            _simBaseMs = 0;
        }
    }

    public void Seek(long positionMs)
    {
        lock (_gate)
        {
            if (_realActive && _reader != null)
            {
                try { _reader.CurrentTime = TimeSpan.FromMilliseconds(positionMs); } catch { }
            }
            else
            {
                _simBaseMs = positionMs;
                _simStartTick = Environment.TickCount64;
            }
            // Cleared so a track can end again after seeking back.
            _ended = false;
        }
    }

    public void SetVolume(int volume)
    {
        lock (_gate)
        {
            // For example, 150 clamps to 100 and becomes 1.0, and 40 becomes 0.4.
            _volume = Math.Clamp(volume, 0, 100) / 100f;
            if (_output != null) try { _output.Volume = _volume; } catch { }
        }
    }

    private void Tick()
    {
        long pos;
        bool ended = false;
        lock (_gate)
        {
            if (_trackId == 0) return;
            if (_realActive)
            {
                pos = _reader != null ? (long)_reader.CurrentTime.TotalMilliseconds : 0;
                bool stopped = _output != null && _output.PlaybackState == PlaybackState.Stopped;
                // The track ends when the output has stopped after moving past zero, or when it is
                // within 300 ms of a known duration. For example, with a duration of 180000, a
                // position of 179750 ends the track. _ended makes the signal fire once.
                if (_playing && !_ended && ((stopped && pos > 0) || (_durationMs > 0 && pos >= _durationMs - 300)))
                {
                    ended = true;
                    _ended = true;
                }
            }
            else
            {
                pos = SimPosLocked();
                // With no known duration the clock never ends a track. At the end the reported
                // position is clamped, so 180400 becomes 180000.
                if (_playing && !_ended && _durationMs > 0 && pos >= _durationMs)
                {
                    pos = _durationMs;
                    ended = true;
                    _ended = true;
                }
            }
        }
        // Called outside the lock so hub work does not hold up control calls.
        _hub.RendererPosition(_zone.ZoneId, pos);
        if (ended) _hub.OnTrackEnded(_zone.ZoneId);
    }

    /// <summary>
    /// The caller must hold _gate.
    /// </summary>
    private long SimPosLocked() => _playing
        ? _simBaseMs + (Environment.TickCount64 - _simStartTick)
        : _simBaseMs;

    private void DisposeOutput()
    {
        // Each step is guarded on its own so one failure does not skip the rest.
        try { _output?.Stop(); } catch { }
        try { _output?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        _output = null;
        _reader = null;
    }

    public void Dispose()
    {
        // The timer goes first so no new ticks start while the output is released.
        _timer.Dispose();
        lock (_gate) DisposeOutput();
    }
}
