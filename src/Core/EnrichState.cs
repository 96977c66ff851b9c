namespace Cylevio.Server.Core;

/// <summary>Lifecycle of the background metadata enricher.</summary>
public enum EnrichState { Idle, Running, Completed, Cancelled, Failed }
