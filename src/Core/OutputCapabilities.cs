namespace Cylevio.Server.Core;

/// <summary>Capabilities of an audio output sink.</summary>
public readonly record struct OutputCapabilities(
    bool Gapless, bool BitPerfect, bool VolumeControl, int MaxSampleRate);
