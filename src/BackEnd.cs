using System.Text.Json;
using Bridge.Games.Contracts;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Games;

/// <summary>The games package as something Bridge Connect can talk to.</summary>
internal sealed class BackEnd : IMobileBackEnd, IBackEnd
{
    private const string Id = "bridge-games";
    private readonly Library _games = new();
    private readonly Running _running;
    private readonly Art _art;
    private readonly Overlay _overlay;
    private readonly System.Threading.Timer _watch;
    private bool _wasRunning;
    /// <summary>The system DPI — 96 is 100%.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
    public event Action<string, object?>? Notify;

    public BackEnd()
    {
        _games.Setting = key => PackageStore.For(Id).Setting(key);
        // Any library change also re-vouches the art paths, so new covers can be shown as soon as
        // they exist.
        _games.Changed += l => { Notify?.Invoke("games.changed", l); Vouch(l); };
        _running = new Running(_games);
        _art = new Art(_games);
        // The scale is read on each call; GetDpiForSystem gives 96 at 100%, so 144 gives 1.5.
        _overlay = new Overlay(_running, () => GetDpiForSystem() / 96f) { Setting = key => PackageStore.For(Id).Setting(key) };
        _games.Start();

        PackageStore.For(Id).SettingChanged += key =>
        {
            // Rescan whenever a setting that decides what's found changes.
            if (key is "launchersOff" or "customLaunchers" or "gameFolders")
                Task.Run(_games.Rescan);
        };

        // The first tick comes after 1.5 s, then one every 3 s; the callback runs on a pool
        // thread.
        _watch = new System.Threading.Timer(_ =>
        {
            // Running games are always derived from the process table fresh —
            // closing a game or alt-tabbing it never has to be reported.
            var running = _running.Ids.Count > 0;
            // Presence is only sent on a change, not on every tick.
            if (running != _wasRunning) { _wasRunning = running;
                Notify?.Invoke("presence.set", new Presence { Active = running }); }
            // Vouching waits until Notify has a listener, since an event raised with none is lost;
            // after that it happens once.
            if (!_vouchedOnce && Notify is not null) { _vouchedOnce = true; Vouch(_games.List()); }
        }, null, 1500, 3000);
    }

    /// <summary>Vouch the art files the current library's entries point at — covers, hero
    /// images and logos. The poll loop above does it once, as soon as something listens.</summary>
    private bool _vouchedOnce;
    private void Vouch(GamesList list) =>
        Notify?.Invoke("files.shown", new { paths = list.Games.SelectMany(g => new[] { g.Cover, g.Hero, g.Logo }).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList() });

    /// <summary>
    /// Anything but a JSON object, or an object that deserializes to null, is refused with the same
    /// message.
    /// </summary>
    private static T Read<T>(JsonElement? param) where T : class =>
        param is { ValueKind: JsonValueKind.Object } p
            ? JsonSerializer.Deserialize<T>(p, Rpc.Json) ?? throw new Plain("That couldn't be read. Try again.")
            : throw new Plain("That couldn't be read. Try again.");

    // Turns a typed task into the untyped result every method hands back.
    private static async Task<object?> Do<T>(Task<T> work) => await work;

    public Task<object?> Call(string method, JsonElement? param) => method switch
    {
        Methods.GamesList => Task.FromResult<object?>(_games.List()),
        Methods.GamesPlay => Task.FromResult<object?>(_games.Play(Read<GameId>(param).Id)),
        Methods.GamesShow => Task.FromResult<object?>(_games.Show(Read<GameId>(param).Id)),
        Methods.GamesSet => Task.FromResult<object?>(_games.Set(Read<GamesSet>(param))),
        Methods.GamesClose => Task.FromResult<object?>(_running.Close(Read<GameId>(param).Id)),
        Methods.GamesRescan => Task.Run<object?>(() => { _games.Rescan(); return (object?)null; }),
        Methods.GamesLaunchers => Do(Launchers.List()),
        Methods.GamesOpenLauncher => Task.FromResult<object?>(Launchers.Open(Read<LauncherId>(param).Id)),
        Methods.GamesArt => Do(_art.Search(Read<GamesArtAsk>(param))),
        Methods.GamesSetArt => Do(_art.Set(Read<GamesArtSet>(param))),
        Methods.FpsStatus => Task.FromResult<object?>(Fps.Status()),
        Methods.FpsSetup => Do(Fps.Setup()),
        Methods.FpsAllow => Do(Fps.Allow()),
        Methods.GamesSetArtKey => SetArtKey(param),
        // The bar's find field.
        "search.query" => QueryGames(param),
        // Opening the highlighted result: a game with an update waiting is shown rather
        // than started; Xbox games are started either way.
        "search.open" => OpenResult(param),
        _ => throw new Plain("That isn't something Games does."),
    };

    private Task<object?> SetArtKey(JsonElement? param)
    {
        _games.SetArtKey(Read<GamesKey>(param).Key);
        return Task.FromResult<object?>(new GamesResult { Ok = true });
    }

    private Task<object?> QueryGames(JsonElement? param)
    {
        // A missing or non-string query counts as empty, and an empty query returns no results.
        var query = param is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String
            ? q.GetString()?.Trim() ?? "" : "";
        return Task.FromResult<object?>(new
        {
            // Best match first, then most recently played.
            results = query.Length == 0 ? new List<object>() : _games.List().Games
                .Where(g => g.Hidden != true)
                .Select(g => (g, rank: g.Name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 3
                    : g.Name.Split(' ', '-', ':', '_').Any(w => w.StartsWith(query, StringComparison.OrdinalIgnoreCase)) ? 2
                    : g.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ? 1 : 0))
                .Where(x => x.rank > 0)
                .OrderByDescending(x => x.rank)
                .ThenByDescending(x => x.g.LastPlayed ?? 0)
                .Take(4)
                .Select(x => (object)new { id = x.g.Id, name = x.g.Name, guide = x.g.LauncherName ?? "", icon = "controller" }).ToList(),
        });
    }

    private Task<object?> OpenResult(JsonElement? param)
    {
        var id = param is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
            ? i.GetString() ?? "" : "";
        var g = _games.List().Games.FirstOrDefault(g => g.Id == id) ?? throw new Plain("That game isn't in your library anymore.");
        // Only a pending update outside Xbox shows the game instead of playing it.
        var res = g.Update == true && g.Launcher != "xbox" ? _games.Show(id) : _games.Play(id);
        if (!res.Ok) throw new Plain(res.Error ?? "It couldn't be started.");
        return Task.FromResult<object?>(new { });
    }

    // Listing games and starting one are the only things a phone may do.
    public Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions)
    {
        switch (method)
        {
            case Methods.GamesList:
                return Call(method, param);
            case Methods.GamesPlay:
                // Starting a game also needs the phone's games.play permission; listing needs
                // none.
                if (!permissions.Contains("games.play"))
                    throw new Plain("This phone can only look at your games.");
                break;
            default:
                throw new Plain("That is done in Games on your PC.");
        }
        return Call(method, param);
    }

    /// <summary>
    /// The timer is disposed first so no tick reaches the overlay or Running after they are gone.
    /// </summary>
    public void Dispose() { _watch.Dispose(); _overlay.Dispose(); _running.Dispose(); }
}
