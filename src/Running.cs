using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Bridge.Games;

// Which games are running right now. A poll, not an event, and it has
// to be. A game may be started by Steam or by somebody else entirely,
// so we can never parent it, and Explorer starts everything anyway, so
// a file watcher could not tell our start from anyone's. The guard is
// the image path: SampleGame.exe in some other folder is some other
// game with the same name, and counting it was bought AWAY time again.
//
// QueryFullProcessImageName, never MainModule: the latter throws on
// processes we may not read, a game running elevated most likely.
internal sealed class Running : IDisposable
{
    private readonly Library _lib;
    private readonly Timer _timer;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(nint h, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    // id → pids that are ours right now, and when the first of them
    // showed up.  DateTime is UTC throughout; a local clock here would
    // count a DST change as game time.
    private readonly Dictionary<string, (HashSet<int> Pids, DateTime Since)> _running = new();
    private readonly object _lock = new();
    // One tick at a time: Close's tick after the kills must not be undone by a timer tick whose
    // process snapshot was taken before them.
    private readonly object _ticking = new();

    public Running(Library lib)
    {
        _lib = lib;
        // Library asks through this delegate and gets an answer under the same lock the tick uses.
        lib.IsRunning = id => { lock (_lock) return _running.ContainsKey(id); };
        // Two seconds to the first check, then one every three seconds.
        _timer = new Timer(_ => Tick(), null, 2000, 3000);
    }

    /// <summary>
    /// Tells whether a pid is counted for any game at the moment.
    /// </summary>
    public bool Owns(int pid) { lock (_lock) return _running.Values.Any(r => r.Pids.Contains(pid)); }

    public IReadOnlyCollection<string> Ids { get { lock (_lock) return _running.Keys.ToList(); } }

    private void Tick()
    {
        lock (_ticking)
        try
        {
            // id + the game's own folder. Trailing separator on the
            // folder, so there is no "GameDir2" for "GameDir".
            var installed = _lib.Installed().Where(g => !string.IsNullOrEmpty(g.Folder) && Directory.Exists(g.Folder))
                                .Select(g => (g.Id, Dir: g.Folder.TrimEnd('\\') + '\\')).ToList();

            var now = new Dictionary<string, HashSet<int>>();
            foreach (var pr in Process.GetProcesses())
            {
                using (pr) { // ids 0 and 4, hidden system processes: never ours
                    if (pr.Id <= 4) continue;
                    var path = ImagePath(pr.Id);
                    if (path is null) continue; // not ours to read
                    foreach (var (id, dir) in installed)
                        if (path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!now.TryGetValue(id, out var s)) now[id] = s = new();
                            s.Add(pr.Id);
                            // Only the first matching folder claims the process, so a process is
                            // counted for one game at most.
                            break;
                        }
                }
            }

            var changed = false;
            lock (_lock)
            {
                // A game that was already running keeps its first start time and only takes on the
                // new set of pids, so a relaunched helper process does not restart the clock.
                foreach (var (id, pids) in now)
                    if (_running.TryGetValue(id, out var r)) _running[id] = (pids, r.Since);
                    else { _running[id] = (pids, DateTime.UtcNow); changed = true; Bridge.Kit.Storage.Log.Info($"games: {id} started"); }

                // The ids are copied to a list before removing any, because a dictionary cannot be
                // changed while it is being enumerated.
                foreach (var id in _running.Keys.Where(k => !now.ContainsKey(k)).ToList())
                {
                    // Play time counts from the first pid seen to the first tick with none left.
                    // For example, started at 10:00:00 UTC and missing at 10:42:30 gives 42.5
                    // minutes.
                    var min = (DateTime.UtcNow - _running[id].Since).TotalMinutes;
                    _running.Remove(id);
                    _lib.AddPlay(id, min);
                    changed = true;
                    Bridge.Kit.Storage.Log.Info($"games: {id} stopped after {min:0.#} min");
                }
            }
            // Notify is called outside the lock, so whatever it calls back into, IsRunning
            // included, cannot wait on a lock this thread holds.
            if (changed) _lib.Notify();
        }
        catch (Exception x) { Bridge.Kit.Storage.Log.Warn("games: running check: " + x.Message); }
    }

    // Ask first, kill if ignored. Ten seconds is a game asking whether
    // the player meant it; past that the window is stuck and the user
    // already decided to close it. Off the timer's thread, so a stuck
    // game cannot stop the next check. Exit is metered like an exit:
    // the game was running, and the bookkeeping should not depend on
    // how it stopped.
    public Contracts.GamesResult Close(string id)
    {
        HashSet<int> pids;
        lock (_lock)
        {
            if (!_running.TryGetValue(id, out var r)) return new() { Ok = false, Error = "It isn't running. Start it first." };
            // The pids are copied while locked, because the next tick replaces the set in the
            // dictionary while the close is still going on.
            var all = new HashSet<int>();
            foreach (var pid in r.Pids) all.Add(pid);
            pids = all;
        }
        foreach (var pid in pids)
        {
            // A process may have exited or belong to nobody by now, so any failure is ignored and
            // the rest still get asked.
            try { using var pr = Process.GetProcessById(pid); pr.CloseMainWindow(); }
            catch { }
        }
        _ = Task.Run(async () =>
        {
            await Task.Delay(10000);
            foreach (var pid in pids)
                try { using var pr = Process.GetProcessById(pid); if (!pr.HasExited) pr.Kill(true); }
                catch { }
            // Runs after the kills, so the stopped game is removed from the list and its play time
            // is counted now.
            Tick(); // now, not in three seconds
        });
        return new() { Ok = true };
    }

    private static string? ImagePath(int pid)
    {
        // Access right 0x1000 is the only one asked for. It is enough for the image name, even of
        // an elevated process.
        const int limited = 0x1000; // LIMITED_INFORMATION: no PROCESS_VM_READ needed
        var h = OpenProcess(limited, false, pid);
        if (h == 0) return null; // protected or a race with exit; try it again later
        try
        {
            // The buffer holds 1024 characters. A longer path makes the query fail and returns
            // null, so that process is skipped.
            var sb = new StringBuilder(1024);
            var n = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    public void Dispose() => _timer.Dispose();
}
