/*
 * Finds artwork for a game on SteamGridDB, downloads the chosen picture into a per-game folder
 * under the app's Art folder, and records its path in the library. It also clears stray files from
 * that folder at start-up. Search resolves the game to a SteamGridDB ID, either a Steam app ID
 * used directly or the top autocomplete match by name, and returns up to 60 choices, largest
 * first. Set fetches only https URLs on steamgriddb.com hosts, writes the file, removes older
 * files of the same kind for that game, then hands the path to Library.SetArt.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Bridge.Games.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;

namespace Bridge.Games;

/// <summary>Artwork from SteamGridDB — grids, heroes, logos.</summary>
internal sealed class Art
{
    private static string Folder => Path.Combine(Paths.Root, "Art");
    private readonly Library _lib;

    public Art(Library lib)
    {
        _lib = lib;
        // Anything downloaded but never set floats around and is never removed, so the
        // folder only ever grows. Tidy once on the way up.
        Task.Run(Tidy);
    }

    /// <summary>Only ever delete from a folder of ours, never outside it.</summary>
    public static bool IsCustom(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Appending the separator stops a sibling folder such as "Art2", or the Art folder
            // itself, from matching. Any path that GetFullPath rejects throws and yields false.
            return full.StartsWith(Path.GetFullPath(Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void Tidy()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var keep = _lib.CustomArtFiles();
            if (keep.Count == 0) return;             // no list to tell what's used from → delete nothing
            var removed = 0;
            foreach (var file in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
            {
                // Files the library still points at are kept, and Tidy deletes a file only when
                // IsCustom places it inside the Art folder.
                if (keep.Contains(file) || !IsCustom(file)) continue;
                try { File.Delete(file); removed++; } catch { }
            }
            // Only the per-game folders one level down are checked, and only after the file pass,
            // so folders that pass emptied are removed too.
            foreach (var dir in Directory.EnumerateDirectories(Folder))
                if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    try { Directory.Delete(dir); } catch { }
            if (removed > 0) Log.Info($"art: cleared {removed} unused custom art file(s)");
        }
        catch (Exception ex) { Log.Warn("art: clean-up: " + ex.Message); }
    }

    /// <summary>
    /// With no stored key it returns NeedsKey and no results. A 401 also sets NeedsKey with a
    /// message, and any other failure comes back as an Error string rather than an exception.
    /// </summary>
    public async Task<GamesArt> Search(GamesArtAsk a)
    {
        var key = _lib.ArtKey;
        if (string.IsNullOrEmpty(key)) return new GamesArt { Results = [], NeedsKey = true };
        const string SteamBack = "?dimensions=600x900,660x930&types=static";
        try
        {
            // Any kind other than "hero" or "logo" falls back to grids. For example, Kind "logo"
            // gives kind "logos" with filter "?types=static".
            var kind = a.Kind switch { "hero" => "heroes", "logo" => "logos", _ => "grids" };
            var filter = kind switch
            {
                "grids" => SteamBack,
                "heroes" => "?dimensions=3840x1240,1920x620&types=static",
                _ => "?types=static",
            };
            string path;
            // A typed query, or an ID without the "steam:" prefix, forces a name search. Otherwise
            // the Steam app ID is used directly: "steam:570" gives "grids/steam/570" plus the grid
            // filter.
            if (!string.IsNullOrWhiteSpace(a.Query) || !a.Id.StartsWith("steam:"))
            {
                var query = !string.IsNullOrWhiteSpace(a.Query) ? a.Query : (a.Name ?? "");
                // Search by name; fetch art for the best match's own ID.
                var search = await Get(key, "search/autocomplete/" + Uri.EscapeDataString(query));
                var top = search.GetProperty("data").EnumerateArray().FirstOrDefault();
                // No match yields an empty list with no error.
                if (top.ValueKind != JsonValueKind.Object) return new GamesArt { Results = [] };
                path = $"{kind}/game/{top.GetProperty("id").GetInt64()}{filter}";
            }
            else path = $"{kind}/steam/{a.Id[6..]}{filter}";
            var root = await Get(key, path);
            // The first 60 entries are taken before URL-less ones are dropped, so fewer may
            // return. A missing width or height counts as 0 and sorts last.
            var all = root.GetProperty("data").EnumerateArray()
                .Take(60)
                .Select(x => new GameArtChoice
                {
                    Url = x.GetProperty("url").GetString() ?? "",
                    Thumb = x.TryGetProperty("thumb", out var t) ? t.GetString() ?? "" : "",
                    W = x.TryGetProperty("width", out var w) ? w.GetDouble() : 0,
                    H = x.TryGetProperty("height", out var h) ? h.GetDouble() : 0,
                })
                .Where(c => c.Url != "")
                // Highest resolution first
                .OrderByDescending(c => c.W * c.H)
                .ToList();
            return new GamesArt { Results = all };
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new GamesArt
            {
                Results = [],
                NeedsKey = true,
                Error = "SteamGridDB didn't accept that key. Copy it again from steamgriddb.com › Preferences › API."
            };
        }
        catch (Exception e)
        { return new GamesArt { Results = [], Error = "SteamGridDB couldn't be reached. " + Errors.Plain(e, "art") }; }
    }

    /// <summary>
    /// One shared client serves both API calls and image downloads. Get's relative paths resolve
    /// against the v2 base, and each request is cut off after 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("https://www.steamgriddb.com/api/v2/"), Timeout = TimeSpan.FromSeconds(20) };

    private static async Task<JsonElement> Get(string key, string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var res = await Http.SendAsync(req);
        // A failing status throws HttpRequestException carrying the status code, which Search's
        // 401 filter reads.
        res.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task<GamesList> Set(GamesArtSet a)
    {
        // An empty Url leaves file null, and null is passed to SetArt as is.
        string? file = null;
        if (!string.IsNullOrEmpty(a.Url))
        {
            // Only ever take art from SteamGridDB itself — never a path off a drive.
            var uri = new Uri(a.Url);
            // The host must be steamgriddb.com or one of its subdomains. A name like
            // "notsteamgriddb.com" fails the dot-prefixed suffix check.
            if (uri.Scheme != "https" || (uri.Host != "steamgriddb.com" && !uri.Host.EndsWith(".steamgriddb.com")))
                throw new Plain("Art comes from SteamGridDB only.");
            var dir = Path.Combine(Folder, Names.Folder(a.Id));
            Directory.CreateDirectory(dir);
            var bytes = await Http.GetByteArrayAsync(uri);
            // Ticks in the name keep each download distinct. The extension is taken from the URL
            // path and lowercased, so ".../abc.PNG" is saved as "grid-<ticks>.png".
            file = Path.Combine(dir, $"{a.Kind}-{DateTime.UtcNow.Ticks}" + Path.GetExtension(uri.AbsolutePath).ToLowerInvariant());
            await File.WriteAllBytesAsync(file, bytes);
            // Only one of each kind kept per game — picking anew replaces the old file.
            foreach (var old in Directory.EnumerateFiles(dir, a.Kind + "*.*"))
                if (!string.Equals(old, file, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(old); } catch { }
        }
        return _lib.SetArt(a.Id, a.Kind, file);
    }
}
