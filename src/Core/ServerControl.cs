namespace Cylevio.Server.Core;

/// <summary>
/// Lets the API ask the host to restart (after a port change). The tray sets OnRestart; in
/// console mode it stays null and nothing restarts.
/// </summary>
public sealed class ServerControl
{
    public Action? OnRestart { get; set; }

    public void RequestRestart() => OnRestart?.Invoke();
}
