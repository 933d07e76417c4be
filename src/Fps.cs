/*
 * Measures a followed game's frame rate by running PresentMon against its process id and counting
 * the rows it prints to standard output. Setup downloads PresentMon from GitHub's latest release
 * and keeps it only if its SHA-256 matches the published digest. Allow adds the current account to
 * the performance-log group through an elevated PowerShell, and Status reports both. Follow starts
 * or replaces the capture; its output handler and the Current and Average getters share the frame
 * queue and counters under one lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Bridge.Games.Contracts;
using Bridge.Kit.Storage;

namespace Bridge.Games;

/// <summary>FPS for any game, with no driver and no overlay. PresentMon records how long there is between frames,
/// and from that comes the frame rate. Capturing needs the event trace privilege, which the Administrators group has,
/// but a standard account does not unless it was added to "Performance Log Users" — so Windows shows one UAC prompt
/// to add it. PresentMon's download is checked against the checksum GitHub publishes for it first. Nothing is
/// uploaded anywhere.</summary>
internal sealed class Fps : IDisposable
{
    private const string PerfLogUsers = "S-1-5-32-559";
    private readonly object _lock = new();
    /// <summary>
    /// Stopwatch timestamps of recent frames, one per counted output row; Current trims entries
    /// older than one second only when it is read.
    /// </summary>
    private readonly Queue<long> _frames = new();
    /// <summary>
    /// _askedThisSession is static, so it is shared by every instance and lasts until the process
    /// exits.
    /// </summary>
    private Process? _p; private int _pid; private long _started; private static bool _askedThisSession;
    private long _total; private long? _first;

    public static string Folder => Path.Combine(Paths.Root, "Tools");
    public static string Exe => Path.Combine(Folder, "PresentMon.exe");

    /// <summary>
    /// Counts all frames since the first one, divided by the seconds elapsed since then: for
    /// example, 300 frames over 5 s gives 60. It returns null until there are at least two frames
    /// and one second has passed.
    /// </summary>
    public double? Average { get { lock (_lock) { if (_p is null || _p.HasExited || _first is null || _total < 2) return null; var s = (double)(Stopwatch.GetTimestamp() - _first.Value) / Stopwatch.Frequency; return s < 1 ? null : _total / s; } } }

    public double? Current
    {
        get
        {
            lock (_lock)
            {
                if (_p is null || _p.HasExited) return null;
                // One Stopwatch.Frequency is one second in ticks, so what remains in the queue is
                // the frame count of the last second.
                var cutoff = Stopwatch.GetTimestamp() - Stopwatch.Frequency;
                while (_frames.Count > 0 && _frames.Peek() < cutoff) _frames.Dequeue();
                return _frames.Count;
            }
        }
    }

    /// <summary>
    /// SignOut is true only once Allow has run this session and the account still lacks the role,
    /// because a new group membership applies only to a new logon.
    /// </summary>
    public static FpsStatus Status() => new()
    {
        Installed = File.Exists(Exe),
        Allowed = Allowed(),
        SignOut = Allowed() || !_askedThisSession ? null : true,
    };

    private static bool Allowed()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            var p = new WindowsPrincipal(id);
            // Either role gives the event trace privilege that capture needs. Any failure counts
            // as not allowed.
            return p.IsInRole(WindowsBuiltInRole.Administrator) || p.IsInRole(new SecurityIdentifier(PerfLogUsers));
        }
        catch { return false; }
    }

    public static async Task<FpsStatus> Setup()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        try
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BridgeGames/2.0");
            var json = await http.GetFromJsonAsync<JsonElement>("https://api.github.com/repos/GameTechDev/PresentMon/releases/latest");
            string? url = null, name = null, sha = null;
            foreach (var a in json.GetProperty("assets").EnumerateArray())
            {
                var n = a.GetProperty("name").GetString() ?? "";
                // Takes the first asset named like PresentMon-…-x64.exe and ignores the others.
                if (n.StartsWith("PresentMon-", StringComparison.OrdinalIgnoreCase) && n.EndsWith("-x64.exe", StringComparison.OrdinalIgnoreCase))
                {
                    url = a.GetProperty("browser_download_url").GetString();
                    name = n;
                    // The digest has the form "sha256:<hex>", so slicing from index 7 keeps only
                    // the hex.
                    sha = a.TryGetProperty("digest", out var d) && d.GetString() is { } dg && dg.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ? dg[7..] : null;
                    break;
                }
            }
            // The link must point into PresentMon's own GitHub releases, or nothing is downloaded.
            if (url is null || !url.StartsWith("https://github.com/GameTechDev/PresentMon/releases/download/", StringComparison.Ordinal))
                return new FpsStatus { Installed = false, Allowed = Allowed(), Error = "PresentMon's download wasn't found on GitHub. Try again later." };
            if (sha is null)
                return new FpsStatus { Installed = false, Allowed = Allowed(), Error = "GitHub didn't publish PresentMon's checksum, so it wasn't downloaded. Try again later." };

            var bytes = await http.GetByteArrayAsync(url);
            // Convert.ToHexString returns uppercase, hence the comparison that ignores case.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn("fps: PresentMon's download didn't match its checksum");
                return new FpsStatus { Installed = File.Exists(Exe), Allowed = Allowed(), Error = "The download was damaged or changed, so it wasn't kept. Try again." };
            }
            Directory.CreateDirectory(Folder);
            // Writing to a side file and then moving it means an interrupted write never replaces
            // a working PresentMon.exe.
            var tmp = Exe + ".download";
            await File.WriteAllBytesAsync(tmp, bytes);
            File.Move(tmp, Exe, overwrite: true);
            Log.Info($"fps: {name} saved to {Exe}");
            return Status();
        }
        catch (Exception e)
        {
            Log.Error("fps: getting PresentMon", e);
            return new FpsStatus { Installed = File.Exists(Exe), Allowed = Allowed(), Error = "Couldn't download PresentMon. Check the internet connection, then try again." };
        }
    }

    public static async Task<FpsStatus> Allow()
    {
        try
        {
            var who = WindowsIdentity.GetCurrent().Name;
            // Doubling single quotes keeps the account name inside PowerShell's single-quoted
            // string.
            var script = $"Add-LocalGroupMember -SID '{PerfLogUsers}' -Member '{who.Replace("'", "''")}' -ErrorAction SilentlyContinue";
            // The runas verb brings up the UAC prompt, and it needs UseShellExecute.
            var psi = new ProcessStartInfo(Bridge.Kit.Storage.Paths.PowerShell, "-NoProfile -WindowStyle Hidden -Command \"" + script + "\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            if (p is not null) await p.WaitForExitAsync();
            _askedThisSession = true;
            return Status();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A declined UAC prompt surfaces here as a Win32Exception from Process.Start.
            return new FpsStatus { Installed = File.Exists(Exe), Allowed = Allowed(), Error = "Windows' prompt was declined, so nothing changed." };
        }
        catch (Exception e)
        {
            Log.Error("fps: allowing", e);
            return new FpsStatus { Installed = File.Exists(Exe), Allowed = Allowed(), Error = "Couldn't change it. Try again." };
        }
    }

    /// <summary>Follow the given process, or stop and forget when it is 0 or gone.</summary>
    public void Follow(int pid)
    {
        // Leaves a pid of 0 alone once it has been handled, and a capture of the same pid alone
        // while it runs.
        if (pid == _pid && (pid == 0 || (_p is not null && !_p.HasExited))) return;
        if (pid == _pid && Environment.TickCount64 - _started < 10_000) return;   // a failed start is not retried immediately
        Stop();
        _pid = pid; _started = Environment.TickCount64;
        // With no pid, no PresentMon or no privilege, the state is cleared and nothing starts.
        if (pid == 0 || !File.Exists(Exe) || !Allowed()) return;

        try
        {
            // MsBetweenPresents is the time between two frames. --session_name gives this one its own name, so it
            // can stop itself if a previous copy was left running.
            var psi = new ProcessStartInfo(Exe, $"--process_id {pid} --output_stdout --no_console_stats --stop_existing_session --session_name BridgeFps --terminate_on_proc_exit --v1_metrics")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // The first line that names a known frame-time column becomes the header. Until one
            // matches, each line is tried again as a header.
            int col = -1;
            p.OutputDataReceived += (_, e) =>
            {
                var line = e.Data;
                if (line is null) return;
                if (col < 0) { col = Column(line); return; }
                if (!Frame(line, col)) return;
                lock (_lock)
                {
                    var now = Stopwatch.GetTimestamp();
                    _frames.Enqueue(now);
                    // The cap bounds memory when Current is not read for a while.
                    if (_frames.Count > 2000) _frames.Dequeue();
                    _total++;
                    // Average measures from the first frame, not from the start of PresentMon.
                    _first ??= now;
                }
            };
            p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log.Warn("fps: " + e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // The new process and zeroed counters are set together, so the getters never pair a
            // new process with old counts.
            lock (_lock) { _p = p; _frames.Clear(); _total = 0; _first = null; }
        }
        catch (Exception e) { Log.Error("fps: starting PresentMon", e); }
    }

    internal static int Column(string header)
    {
        var cols = header.Split(',');
        // Names are tried in this order, and the first one found wins.
        foreach (var want in new[] { "MsBetweenPresents", "FrameTime", "msBetweenPresents" })
        {
            var i = Array.FindIndex(cols, c => c.Trim() == want);
            if (i >= 0) return i;
        }
        return -1;
    }

    internal static bool Frame(string line, int col)
    {
        if (col < 0) return false;
        var cols = line.Split(',');
        // A row counts only if its column parses as a positive number in invariant culture: "16.7"
        // counts, while "0" or "NA" does not.
        return col < cols.Length && double.TryParse(cols[col], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) && ms > 0;
    }

    private void Stop()
    {
        Process? p;
        // The process is taken out under the lock and killed outside it, so the getters already
        // see no capture.
        lock (_lock) { p = _p; _p = null; _frames.Clear(); }
        if (p is null) return;
        // A failed kill, for example because the process exited meanwhile, is ignored.
        try { if (!p.HasExited) p.Kill(); } catch { }
        p.Dispose();
    }

    public void Dispose() => Stop();
}
