using System.Diagnostics;
using System.Text.Json;

namespace Cylevio.Server.Core;

/// <summary>Everything Tailscale, done pragmatically: ask the daemon for status, and if it is installed
/// but not serving this host over https yet, offer to run <c>tailscale serve</c> in one click.</summary>
public sealed class TailscaleService
{
    private readonly SettingsStore _settings;
    /// <summary>Typical install locations for the CLI, so we don't depend on PATH being up to date.</summary>
    private static readonly string[] WindowsCandidatePaths =
    {
        @"C:\Program Files\Tailscale\tailscale.exe",
        @"C:\Program Files (x86)\Tailscale\tailscale.exe",
    };

    private static readonly string[] UnixCandidatePaths =
    {
        "/usr/bin/tailscale",
        "/usr/sbin/tailscale",
        "/usr/local/bin/tailscale",
        "/opt/tailscale/tailscale",
    };

    /// <summary>The binary name for the host OS.</summary>
    private static string ExeName => OperatingSystem.IsWindows() ? "tailscale.exe" : "tailscale";

    public TailscaleService(SettingsStore settings) => _settings = settings;

    private int Port => _settings.Current.Port;

    /// <summary>Backend URL for the <c>tailscale serve</c> CLI: this host's port over plain HTTP on 127.0.0.1.</summary>
    private string Backend() => $"http://127.0.0.1:{Port}";

    public string ServeCommand() => $"tailscale serve --bg --https=443 {Backend()}";

    /// <summary>Looks for the CLI in the typical install locations first, then in every PATH directory.</summary>
    public static string? FindExe()
    {
        var candidates = OperatingSystem.IsWindows() ? WindowsCandidatePaths : UnixCandidatePaths;
        foreach (var candidate in candidates)
            if (File.Exists(candidate)) return candidate;

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            try
            {
                var p = Path.Combine(dir.Trim(), ExeName);
                if (File.Exists(p)) return p;
            }
            catch { /* weird PATH entry */ }
        }

        return null;
    }

    /// <summary>Probe the daemon. <c>tailscale status --json</c> returns non-zero when it can't talk to the
    /// daemon, so treat exit-code as the first signal and let the JSON carry the rest.</summary>
    public TailscaleStatus Query()
    {
        var exe = FindExe();
        if (exe is null) return TailscaleStatus.NotInstalled();

        // A failed status call may still print its JSON on stdout; stderr is only used when stdout
        // is blank.
        var (ok, stdout, stderr) = Run(exe, "status --json", TimeSpan.FromSeconds(6));
        var json = ok ? stdout : (string.IsNullOrWhiteSpace(stdout) ? stderr : stdout);

        if (!ok || string.IsNullOrWhiteSpace(json))
            return TailscaleStatus.InstalledOnly(OperatingSystem.IsWindows()
                ? "Tailscale is installed but its service isn't responding. Make sure Tailscale is running " +
                  "(and try launching CYLEVIO as administrator if detection keeps failing)."
                : "Tailscale is installed but the daemon isn't responding. Make sure tailscaled is running " +
                  "(check: sudo systemctl status tailscaled).");

        // ParseStatus has no access to settings, so the copyable serve command is attached here.
        var status = ParseStatus(json) with { ServeCommand = ServeCommand() };
        // Serve state is only checked on a running backend; otherwise Served keeps the false set
        // by ParseStatus.
        if (status.Connected)
        {
            var (serveOk, serveJson, serveErr) = Run(exe, "serve status --json", TimeSpan.FromSeconds(6));
            var sjson = serveOk ? serveJson : (string.IsNullOrWhiteSpace(serveJson) ? serveErr : serveJson);
            // A non-zero exit from serve status counts as not served, whatever its output says.
            status = status with { Served = serveOk && IsServed(sjson, Port) };
        }

        return status;
    }

    public static TailscaleStatus ParseStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var backend = root.TryGetProperty("BackendState", out var b) ? b.GetString() : null;
            // Only "Running" counts as connected; any other state, including a missing one, leaves
            // Connected false.
            var connected = backend == "Running";

            string? loginUrl = null;
            // The login link is only kept while the backend asks for a login, so a leftover
            // AuthURL is ignored in other states.
            if (backend == "NeedsLogin" && root.TryGetProperty("AuthURL", out var auth))
                loginUrl = auth.GetString();

            string? dns = null, ip = null;
            if (root.TryGetProperty("Self", out var self))
            {
                if (self.TryGetProperty("DNSName", out var d))
                {
                    // Tailscale reports it with a trailing dot ("host.tailnet.ts.net.") — DNS-style, but the
                    // URL is what we show and paste around, so strip it.
                    dns = d.GetString()?.TrimEnd('.');
                }
                if (self.TryGetProperty("TailscaleIPs", out var ips) && ips.ValueKind == JsonValueKind.Array)
                {
                    // Prefer the IPv4 over the IPv6 when present.
                    foreach (var entry in ips.EnumerateArray())
                    {
                        var s = entry.GetString();
                        // An entry holding a dot is taken as IPv4, since IPv6 text uses colons;
                        // with no such entry the IP stays null.
                        if (s != null && s.Contains('.')) { ip = s; break; }
                    }
                }
            }

            // MagicDNS counts as enabled only for a literal JSON true; a missing field or any
            // other value reads as false.
            var magicDns = root.TryGetProperty("CurrentTailnet", out var tailnet)
                           && tailnet.TryGetProperty("MagicDNSEnabled", out var mdEnabled)
                           && mdEnabled.ValueKind == JsonValueKind.True;

            // The https URL rests on the DNS name alone; with no name there is no URL, even when
            // an IP is known.
            var url = string.IsNullOrEmpty(dns) ? null : $"https://{dns}";
            return new TailscaleStatus(
                Installed: true, DaemonRunning: true, Connected: connected,
                BackendState: backend, MagicDnsName: dns, Url: url, TailnetIPv4: ip,
                MagicDnsEnabled: magicDns, LoginUrl: loginUrl, Served: false,
                Message: null);
        }
        catch
        {
            return TailscaleStatus.InstalledOnly("Couldn't read Tailscale's status output (unexpected format).");
        }
    }

    /// <summary>True when <c>tailscale serve status</c> shows, in its <c>Web</c> block, a proxy pointing at this
    /// host's port.</summary>
    private static bool IsServed(string serveJson, int port)
    {
        // Unparseable or empty output counts as not served rather than throwing.
        try
        {
            using var doc = JsonDocument.Parse(serveJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("Web", out var web) && web.ValueKind == JsonValueKind.Object)
                foreach (var hostEntry in web.EnumerateObject())
                    if (hostEntry.Value.TryGetProperty("Handlers", out var handlers) &&
                        handlers.ValueKind == JsonValueKind.Object)
                        foreach (var route in handlers.EnumerateObject())
                            if (route.Value.TryGetProperty("Proxy", out var proxy)
                                && (proxy.GetString() ?? "").TrimEnd('/').EndsWith($"127.0.0.1:{port}"))
                                return true;
        }
        catch { }
        return false;
    }

    /// <summary>Map https:443 on the tailnet to this host's plain-HTTP port on 127.0.0.1, in the background, with
    /// administrator rights, then confirm the mapping via <c>tailscale serve status</c>.</summary>
    public (bool ok, string message) Serve()
    {
        var exe = FindExe();
        if (exe is null) return (false, "Tailscale isn't installed.");

        // Elevated runs give no output, so the result is checked afterwards with a plain run.
        var (ok, msg) = RunElevated(exe, $"serve --bg --https=443 {Backend()}");
        if (!ok) return (ok, msg);

        // Confirm the mapping rather than report on the exit code alone.
        var (sOk, sJson, sErr) = Run(exe, "serve status --json", TimeSpan.FromSeconds(6));
        var sjson = sOk ? sJson : (string.IsNullOrWhiteSpace(sJson) ? sErr : sJson);
        if (!sOk || !IsServed(sjson, Port))
            return (false, "Tailscale ran, but the mapping wasn't confirmed — check `tailscale serve status`.");

        return (true, "Exposed over Tailscale.");
    }

    public (bool ok, string message) Unserve()
    {
        var exe = FindExe();
        if (exe is null) return (false, "Tailscale isn't installed.");
        // This mirrors the serve arguments with "off" so the same https:443 mapping is removed.
        return RunElevated(exe, $"serve --https=443 {Backend()} off");
    }

    // ---- process helpers ----

    private static (bool ok, string stdout, string stderr) Run(string exe, string args, TimeSpan timeout)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(exe, args)
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                },
            };
            p.Start();
            // Both streams are drained together before waiting; a child blocked on a full pipe
            // would otherwise never exit.
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit((int)timeout.TotalMilliseconds))
            {
                // Killing can throw if the process has already exited between the wait and the
                // kill.
                try { p.Kill(entireProcessTree: true); } catch { }
                return (false, "", "timed out");
            }
            // The reads are awaited only after exit, when both streams have hit end of file.
            return (p.ExitCode == 0, stdout.GetAwaiter().GetResult(), stderr.GetAwaiter().GetResult());
        }
        catch (Exception ex) { return (false, "", ex.Message); }
    }

    /// <summary>Run the CLI with administrator rights.</summary>
    /// <remarks>
    /// Windows: a UAC prompt, with the child's window hidden.
    ///
    /// Linux/macOS: the CLI is run directly; if Tailscale refuses, the user is asked to grant
    /// this account operator rights once with <c>sudo tailscale set --operator=$(whoami)</c>.
    /// </remarks>
    private static (bool ok, string message) RunElevated(string exe, string args)
    {
        if (!OperatingSystem.IsWindows())
            return RunUnixCli(exe, args);
        return RunElevatedWindows(exe, args);
    }

    private static (bool ok, string message) RunElevatedWindows(string exe, string args)
    {
        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = true, Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                },
            };
            p.Start();
            // The wait is 60 seconds, leaving time to answer the UAC prompt.
            if (!p.WaitForExit(60000))
                return (false, "Tailscale didn't finish in time — please verify with `tailscale serve status`.");

            return p.ExitCode == 0
                ? (true, "Done.")
                : (false, $"Tailscale exited with code {p.ExitCode}. Try running the command manually in an admin terminal.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 = ERROR_CANCELLED, the user declined the UAC prompt
            return (false, "Cancelled at the Windows administrator prompt.");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    private static (bool ok, string message) RunUnixCli(string exe, string args)
    {
        // The 60 second timeout matches the Windows wait; a timeout produces "timed out" as
        // stderr, which is shown above the hint.
        var (ok, _, stderr) = Run(exe, args, TimeSpan.FromSeconds(60));
        if (ok) return (true, "Done.");

        var hint = "Tailscale refused the command. Grant this account control once with:\n" +
                   "  sudo tailscale set --operator=$(whoami)\n" +
                   "or run the serve command shown above with sudo.";
        return (false, string.IsNullOrWhiteSpace(stderr) ? hint : stderr.Trim() + "\n\n" + hint);
    }
}

/// <summary>Snapshot of the Tailscale state, shaped for the UI.</summary>
public sealed record TailscaleStatus(
    bool Installed,
    bool DaemonRunning,
    bool Connected,
    string? BackendState,
    string? MagicDnsName,
    string? Url,
    string? TailnetIPv4,
    bool MagicDnsEnabled,
    string? LoginUrl,
    bool Served,
    string? Message)
{
    /// <summary>Suggested command for when a serve isn't set up yet — copyable, so the user can run it themselves.</summary>
    public string? ServeCommand { get; init; }

    /// <summary>
    /// A missing CLI can't have a running daemon, so every field is false or null.
    /// </summary>
    public static TailscaleStatus NotInstalled() => new(
        Installed: false, DaemonRunning: false, Connected: false,
        BackendState: null, MagicDnsName: null, Url: null, TailnetIPv4: null,
        MagicDnsEnabled: false, LoginUrl: null, Served: false,
        Message: "Tailscale isn't installed on this PC yet.");

    /// <summary>
    /// The daemon is marked not running even when the caller only failed to parse output.
    /// </summary>
    public static TailscaleStatus InstalledOnly(string msg) => new(
        Installed: true, DaemonRunning: false, Connected: false,
        BackendState: null, MagicDnsName: null, Url: null, TailnetIPv4: null,
        MagicDnsEnabled: false, LoginUrl: null, Served: false,
        Message: msg);
}
