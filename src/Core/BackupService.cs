using Microsoft.Data.Sqlite;

namespace Cylevio.Server.Core;

/// <summary>
/// Backup and restore of the library index. Export copies the live database with SQLite's own
/// backup (safe while the server runs); a restore is staged beside the database and swapped in at
/// the next start, before anything opens it.
/// </summary>
public sealed class BackupService
{
    private readonly string _dbPath;

    public BackupService(string dbPath) => _dbPath = dbPath;

    private static string PendingPath(string dbPath) => dbPath + ".restore";

    /// <summary>Swap a staged restore in for the database; its -wal and -shm go with the old file.</summary>
    public static void ApplyPendingRestore(string dbPath)
    {
        var pending = PendingPath(dbPath);
        if (!File.Exists(pending)) return;
        // Pooled connections would keep reading the replaced file.
        SqliteConnection.ClearAllPools();
        foreach (var side in new[] { dbPath + "-wal", dbPath + "-shm" })
            if (File.Exists(side)) File.Delete(side);
        File.Move(pending, dbPath, overwrite: true);
    }

    /// <summary>
    /// Writes a copy to path, or into it as cylevio-index-&lt;date&gt;-&lt;time&gt;.db when it is a
    /// folder. The message is the written file on success, else the reason.
    /// </summary>
    public (bool ok, string message, long size) Export(string path)
    {
        try
        {
            var target = Directory.Exists(path)
                ? Path.Combine(path, $"cylevio-index-{DateTime.Now:yyyyMMdd-HHmmss}.db")
                : Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var src = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dbPath, Mode = SqliteOpenMode.ReadOnly }.ToString()))
            using (var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = target, Pooling = false }.ToString()))
            {
                src.Open();
                dst.Open();
                src.BackupDatabase(dst);
            }
            return (true, target, new FileInfo(target).Length);
        }
        catch (Exception ex) { return (false, ex.Message, 0); }
    }

    /// <summary>Checks that path is a library database and stages it for the next start.</summary>
    public (bool ok, string message) StageRestore(string path)
    {
        if (!File.Exists(path)) return (false, "That backup file doesn't exist.");
        try
        {
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'tracks';";
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                return (false, "That file isn't a Cylevio library backup.");
        }
        catch (SqliteException) { return (false, "That file isn't a Cylevio library backup."); }

        File.Copy(path, PendingPath(_dbPath), overwrite: true);
        return (true, "The backup will be restored when Cylevio restarts. Restart it to finish.");
    }

    /// <summary>The .db files in a folder (or in a file's folder), newest first; none for a missing folder.</summary>
    public static List<BackupItem> ListBackups(string path)
    {
        var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new();
        return new DirectoryInfo(dir).GetFiles("*.db")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new BackupItem(f.Name, f.FullName, f.Length, f.LastWriteTimeUtc))
            .ToList();
    }
}

public sealed record BackupItem(string Name, string Path, long Bytes, DateTime ModifiedUtc);
