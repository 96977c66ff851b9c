namespace Cylevio.Server.Core;

/// <summary>Lifecycle of a full library scan.</summary>
public enum ScanState { Idle, Scanning, Completed, Failed }
