/*
 * Request records that each carry a single path string, one for roots and one for backups.
 */
namespace Cylevio.Server.Api;

public record RootRequest(string Path);
public record BackupRequest(string Path);
