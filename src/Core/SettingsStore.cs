using System.Text.Json;

namespace Cylevio.Server.Core;

/// <summary>User settings that survive restarts; the port is the one the host binds.</summary>
public sealed class AppSettings
{
    public int Port { get; set; } = SettingsStore.DefaultPort;
    public bool DiscoveryAdvertise { get; set; } = true;
    /// <summary>Null means the computer's name is shown to peers.</summary>
    public string? DiscoveryDisplayName { get; set; }
    public string? InstanceId { get; set; }
    public string? RemoteLicense { get; set; }
    public string? RemotePasswordHash { get; set; }
    public bool RemoteAccessEnabled { get; set; }
}

/// <summary>
/// settings.json in the data folder. Load gives a fresh copy to edit; Save writes it and makes it
/// Current, the copy every service reads.
/// </summary>
public sealed class SettingsStore
{
    public const int DefaultPort = 8750;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;
    private readonly object _lock = new();

    public SettingsStore(string dataDir)
    {
        _path = Path.Combine(dataDir, "settings.json");
        Current = Load();
    }

    public AppSettings Current { get; private set; }

    public AppSettings Load()
    {
        lock (_lock)
        {
            // A missing or unreadable file gives the defaults rather than stopping the start.
            try
            {
                if (File.Exists(_path))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings();
            }
            catch (Exception) { }
            return new AppSettings();
        }
    }

    public void Save(AppSettings s)
    {
        lock (_lock)
        {
            // Written beside the target and moved over it, so a crash never leaves half a file.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
            File.Move(tmp, _path, overwrite: true);
            Current = s;
        }
    }
}
