namespace Cylevio.Server.Core;

/// <summary>
/// Browser is first, so an unset ZoneKind defaults to Browser.
/// </summary>
public enum ZoneKind
{
    /// <summary>This browser tab. Plays through whichever output device the browser is pointed at.</summary>
    Browser,

    /// <summary>An audio device on the machine running the server.</summary>
    Server
}
