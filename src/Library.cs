using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bridge.Games.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Games;

/// <summary>The games on this PC — Steam's, those in the user's game folders and the user's own
/// launchers — with the choices made about them, kept in games.json.</summary>
internal sealed class Library
{
    private const string Gone = "That game isn't in your library anymore.";
    private readonly object _lock = new();
    private State? _state;

    public static string StatePath => Path.Combine(Paths.Root, "games.json");
    /// <summary>The package's settings: gameFolders, customLaunchers and launchersOff decide what is found.</summary>
    public Func<string, JsonElement?>? Setting { get; set; }
    /// <summary>Whether a game has a process right now; Running answers it.</summary>
    public Func<string, bool>? IsRunning { get; set; }
    /// <summary>Raised with the new list on every change that List would show.</summary>
    public event Action<GamesList>? Changed;

    /// <summary>What games.json holds: the choices per id, the SteamGridDB key and the games last found.</summary>
    private sealed class State
    {
        [JsonPropertyName("artKey")]   public string? ArtKey { get; set; }
        [JsonPropertyName("choices")]  public Dictionary<string, Choice> Choices { get; set; } = new();
        [JsonPropertyName("found")]    public List<Found> Found { get; set; } = new();
    }

    private sealed class Choice
    {
        [JsonPropertyName("hidden")]      public bool? Hidden { get; set; }
        [JsonPropertyName("cover")]       public string? Cover { get; set; }
        [JsonPropertyName("hero")]        public string? Hero { get; set; }
        [JsonPropertyName("logo")]        public string? Logo { get; set; }
        [JsonPropertyName("minutes")]     public double? Minutes { get; set; }
        [JsonPropertyName("lastPlayed")]  public long? LastPlayed { get; set; }
    }

    /// <summary>A game the last scan found. Start is the program that plays it; Steam's games have none.</summary>
    internal sealed class Found
    {
        [JsonPropertyName("id")]        public string Id { get; set; } = "";
        [JsonPropertyName("name")]      public string Name { get; set; } = "";
        [JsonPropertyName("launcher")]  public string Launcher { get; set; } = "";
        [JsonPropertyName("folder")]    public string Folder { get; set; } = "";
        [JsonPropertyName("start")]     public string? Start { get; set; }
        [JsonPropertyName("update")]    public bool? Update { get; set; }
    }

    /// <summary>
    /// Read on first use, always under the lock. A missing file means a fresh machine, and an unreadable
    /// one is started over the same way.
    /// </summary>
    private State S
    {
        get
        {
            if (_state is not null) return _state;
            try { if (File.Exists(StatePath)) _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            { Log.Warn("games: the saved library couldn't be read: " + e.Message); }
            return _state ??= new State();
        }
    }

    // Written whole to a temp file and moved over, as Backup does, so it is never left half-written.
    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath + ".tmp", JsonSerializer.Serialize(S));
        File.Move(StatePath + ".tmp", StatePath, true);
    }

    private Choice Choose(string id) => S.Choices.TryGetValue(id, out var c) ? c : S.Choices[id] = new Choice();

    private Found? Find(string id) { lock (_lock) return S.Found.FirstOrDefault(f => f.Id == id); }

    public void Start()
    {
        lock (_lock) _ = S;
        Task.Run(Rescan);
    }

    public string? ArtKey { get { lock (_lock) return S.ArtKey; } }

    /// <summary>Looks for games again, leaving out each source whose launcher id is in launchersOff.</summary>
    public void Rescan()
    {
        var off = Strings("launchersOff").ToHashSet();
        var found = new List<Found>();
        foreach (var (launcher, scan) in new (string, Func<IEnumerable<Found>>)[]
                 { ("steam", () => Steam(SteamFolder())), ("folder", Folders), ("custom", Custom) })
        {
            if (off.Contains(launcher)) continue;
            try { found.AddRange(scan()); }
            catch (Exception e) { Log.Warn($"games: looking for {launcher} games: {e.Message}"); }
        }
        found = found.DistinctBy(f => f.Id).OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        lock (_lock) { S.Found = found; Save(); }
        Log.Info($"games: {found.Count} found");
        Notify();
    }

    private static string SteamFolder() =>
        Launchers.RegString(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");

    /// <summary>The games of Steam's own folder and of each library its libraryfolders.vdf names.</summary>
    internal static List<Found> Steam(string steam)
    {
        var libraries = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf) && Vdf.Read(vdf).Child("libraryfolders") is { } folders)
            libraries.AddRange(folders.Values.OfType<Vdf>().Select(l => l.Str("path")).OfType<string>());
        var games = new List<Found>();
        // Steam lists its own folder as a library too.
        foreach (var library in libraries.Select(Path.GetFullPath).DistinctBy(l => l.TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var file in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                try
                {
                    var app = Vdf.Read(file).Child("AppState") is { } a && a.Num("appid") > 0 ? a : throw new InvalidDataException("it has no app id");
                    games.Add(new Found
                    {
                        Id = $"steam:{app.Num("appid")}",
                        Name = app.Str("name") ?? app.Str("installdir") ?? "",
                        Launcher = "steam",
                        Folder = Path.Combine(apps, "common", app.Str("installdir") ?? ""),
                        // StateFlags 2: an update is waiting.
                        Update = (app.Num("StateFlags") & 2) != 0 ? true : null,
                    });
                }
                catch (Exception e) { Log.Warn($"games: {Path.GetFileName(file)} skipped: {e.Message}"); }
            }
        }
        return games;
    }

    // Each subfolder of a game folder with a program at its top is a game; its largest program plays it.
    private IEnumerable<Found> Folders() =>
        from root in Strings("gameFolders")
        where Directory.Exists(root)
        from dir in Directory.EnumerateDirectories(root).Select(Path.GetFullPath)
        let exe = new DirectoryInfo(dir).EnumerateFiles("*.exe").MaxBy(f => f.Length)
        where exe is not null
        select new Found { Id = "folder:" + dir, Name = Path.GetFileName(dir), Launcher = "folder", Folder = dir, Start = exe.FullName };

    private IEnumerable<Found> Custom()
    {
        if (Setting?.Invoke("customLaunchers") is not { ValueKind: JsonValueKind.Array } list) yield break;
        foreach (var c in list.EnumerateArray())
        {
            if (Text(c, "path") is not { Length: > 0 } path) continue;
            yield return new Found { Id = "custom:" + path, Name = Text(c, "name") ?? Path.GetFileNameWithoutExtension(path), Launcher = "custom", Folder = Path.GetDirectoryName(path) ?? "", Start = path };
        }
    }

    private static string? Text(JsonElement o, string key) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private IEnumerable<string> Strings(string key) =>
        Setting?.Invoke(key) is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : [];

    private static GameItem Item(Found f, Choice? c) => new()
    {
        Id = f.Id,
        Name = f.Name,
        Launcher = f.Launcher,
        LauncherName = f.Launcher switch { "steam" => "Steam", "folder" => "Game folder", _ => "Custom launcher" },
        Folder = f.Folder,
        Cover = c?.Cover,
        Hero = c?.Hero,
        Logo = c?.Logo,
        Hidden = c?.Hidden,
        LastPlayed = c?.LastPlayed,
        Update = f.Update,
        Minutes = c?.Minutes,
    };

    /// <summary>The games found, as they are on disk, without the choices.</summary>
    public List<GameItem> Installed() { lock (_lock) return S.Found.Select(f => Item(f, null)).ToList(); }

    public GamesList List()
    {
        GamesList list;
        lock (_lock)
            list = new GamesList { Games = S.Found.Select(f => Item(f, S.Choices.GetValueOrDefault(f.Id))).ToList(), ArtKey = !string.IsNullOrEmpty(S.ArtKey) };
        // Asked outside the lock: Running answers under its own lock, which it holds while it calls AddPlay.
        foreach (var g in list.Games) g.Running = IsRunning?.Invoke(g.Id);
        return list;
    }

    /// <summary>Tells the listeners the list as it is now.</summary>
    public GamesList Notify()
    {
        var list = List();
        Changed?.Invoke(list);
        return list;
    }

    public GamesResult Play(string id)
    {
        if (Find(id) is not { } f) return new GamesResult { Ok = false, Error = Gone };
        var res = f.Launcher == "steam" ? Open(f, "steam://rungameid/" + f.Id[6..], null) : Open(f, f.Start ?? "", f.Folder);
        if (!res.Ok) return res;
        Log.Info($"games: started {f.Name}");
        lock (_lock) { Choose(id).LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); Save(); }
        Notify();
        return res;
    }

    /// <summary>A Steam game on its page in Steam, any other in its folder.</summary>
    public GamesResult Show(string id) =>
        Find(id) is not { } f ? new GamesResult { Ok = false, Error = Gone }
        : f.Launcher == "steam" ? Open(f, "steam://nav/games/details/" + f.Id[6..], null) : Open(f, f.Folder, null);

    // Shell execute, as Launchers.Open does: a steam:// link goes to Steam, a program starts in its folder.
    private static GamesResult Open(Found f, string target, string? folder)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = folder ?? "" });
            return new GamesResult { Ok = true };
        }
        catch (Exception e) { return new GamesResult { Ok = false, Error = $"{f.Name} couldn't start. {Errors.Plain(e, "game")}" }; }
    }

    public GamesList Set(GamesSet s)
    {
        lock (_lock)
        {
            if (Find(s.Id) is null) throw new Plain(Gone);
            Choose(s.Id).Hidden = s.Hidden;
            Save();
        }
        return Notify();
    }

    public void SetArtKey(string key)
    {
        lock (_lock) { S.ArtKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim(); Save(); }
        Notify();
    }

    /// <summary>The art files chosen for any game, so the art folder's tidy keeps them.</summary>
    public HashSet<string> CustomArtFiles()
    {
        lock (_lock)
            return S.Choices.Values.SelectMany(c => new[] { c.Cover, c.Hero, c.Logo }).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Sets the cover, hero or logo of a game to a file, or clears it with null.</summary>
    public GamesList SetArt(string id, string kind, string? file)
    {
        lock (_lock)
        {
            if (Find(id) is null) throw new Plain(Gone);
            var c = Choose(id);
            switch (kind)
            {
                case "hero": c.Hero = file; break;
                case "logo": c.Logo = file; break;
                default: c.Cover = file; break;
            }
            Save();
        }
        return Notify();
    }

    /// <summary>Adds the minutes of a finished session to a game's play time.</summary>
    public void AddPlay(string id, double minutes)
    {
        lock (_lock)
        {
            var c = Choose(id);
            c.Minutes = (c.Minutes ?? 0) + minutes;
            Save();
        }
    }
}
