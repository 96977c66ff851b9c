namespace Cylevio.Server.Core;

/// <summary>
/// Off is first, so default(RepeatMode) and unset fields mean no repeat.
/// </summary>
public enum RepeatMode { Off, All, One }

public enum PlayState { Stopped, Playing, Paused }
