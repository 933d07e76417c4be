using System.Collections.Concurrent;
using System.Diagnostics;
using Bridge.Games.Contracts;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;

namespace Bridge.Games;

/// <summary>The game launchers installed on this PC, as a panel of buttons. No game runs through this app: each
/// button asks the launcher itself to do it, so that launcher keeps the game's bookkeeping and its updates. Xbox/GDK
/// games are a Store install, which Bridge already shows under apps.</summary>
internal static class Launchers
{
    // Each icon is the launcher's own, taken from the file registered under its name. The set does not change while
    // the backend runs, and a launcher is a process we would rather not start just to ask for a picture.
    private static readonly Dictionary<string, string> Icons = [];

    /// <summary>
    /// Id is the key Open looks up, and it is unique per launcher here.
    /// </summary>
    private sealed record Found(string Id, string Name, string Open);   // Open: a path to a program, or shell:AppsFolder\<id>.

    private static List<Found>? _found;

    private static List<Found> Find()
    {
        var list = new List<Found>();
        var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        // Steam stores its exe path with forward slashes, so they are swapped for backslashes.
        Add("steam", "Steam", RegString(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe")?.Replace('/', '\\'));

        try
        {
            // An empty user security id means the current user. An error from the package query
            // only leaves Xbox out of the list.
            if (new PackageManager().FindPackagesForUser("", "Microsoft.GamingApp_8wekyb3d8bbwe").FirstOrDefault() is not null)
                list.Add(new Found("xbox", "Xbox", @"shell:AppsFolder\Microsoft.GamingApp_8wekyb3d8bbwe!Microsoft.Xbox.App"));
        }
        catch { }

        foreach (var b in new[] { pf, x86 })
        {
            var p = Path.Combine(b, @"Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe");
            // The first Program Files hit wins, so Epic is never listed twice.
            if (File.Exists(p)) { Add("epic", "Epic Games", p); break; }
        }

        if (RegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\GOG.com\GalaxyClient\paths", "client") is { } gog)
            Add("gog", "GOG Galaxy", Path.Combine(gog, RegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\GOG.com\GalaxyClient", "clientExecutable") ?? "GalaxyClient.exe"));

        Add("ea", "EA app", RegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Electronic Arts\EA Desktop", "ClientPath")
            ?? Path.Combine(pf, @"Electronic Arts\EA Desktop\EA Desktop\EALauncher.exe"));
        if (RegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Ubisoft\Launcher", "InstallDir") is { } uplay)
            Add("ubisoft", "Ubisoft Connect", Path.Combine(uplay, "UbisoftConnect.exe"));

        Add("battlenet", "Battle.net", Path.Combine(x86, @"Battle.net\Battle.net Launcher.exe"));
        return list;

        void Add(string id, string name, string? path)
        { if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) list.Add(new Found(id, name, Path.GetFullPath(path))); }
    }

    public static async Task<GamesLaunchers> List()
    {
        // The registry and disk scan runs off the caller's thread. The result is kept so Open can
        // find the same entries.
        var found = _found = await Task.Run(Find);
        var items = new List<GameLauncher>();
        foreach (var f in found)
        {
            // An icon is fetched once per launcher id and then served from the cache.
            if (!Icons.TryGetValue(f.Id, out var png)) Icons[f.Id] = png = await Bridge.Kit.Services.Icons.Png(f.Open, 64);
            items.Add(new GameLauncher { Id = f.Id, Name = f.Name, Icon = png });
        }
        return new GamesLaunchers { Items = items };
    }

    public static AppsResult Open(string id)
    {
        // If List has not run yet, a scan is done here instead. Ids missing from the last scan get
        // an error message.
        var f = (_found ?? (_found = Find())).FirstOrDefault(x => x.Id == id);
        if (f is null) return new AppsResult { Ok = false, Error = "That launcher isn't installed any more." };
        try
        {
            if (f.Open.StartsWith("shell:", StringComparison.Ordinal))
                Process.Start(new ProcessStartInfo("explorer.exe", f.Open) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(f.Open) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(f.Open) ?? "" });
            Log.Info($"games: opened {f.Name}");
            return new AppsResult { Ok = true };
        }
        catch (Exception e) { return new AppsResult { Ok = false, Error = $"{f.Name} couldn't start. {Errors.Plain(e, "launcher")}" }; }
    }

    internal static string? RegString(string key, string value)
    {
        // Registry.GetValue returns null for a missing key. Access errors and values that are not
        // strings also come back as null.
        try { return Registry.GetValue(key, value, null) as string; } catch { return null; }
    }
}
