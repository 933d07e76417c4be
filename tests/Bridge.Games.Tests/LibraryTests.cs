/*
 * Checks the game library: listing folder games and custom launchers, refusing unknown methods,
 * rescanning on a setting change or on request, hiding, playing, showing, saving the art key,
 * reading Steam libraries, and adding up play time. Most tests go through a back end opened by the
 * harness, while the Steam scan and play-time tests use Library directly. Steam(root) builds the
 * fake Steam install that JobsTests also uses.
 */
using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Games.Tests;

public class LibraryTests : Harness
{
    [Fact]
    public async Task List_AnswersTheFolderGamesAndCustomLaunchers()
    {
        Folders("Alpha", "Beta");
        // A folder with no program in it is not listed.
        Directory.CreateDirectory(Path.Combine(Root, "Games", "No program here"));
        // gamma.exe is never created, yet the custom launcher is still listed.
        Setting("customLaunchers", new[] { new { name = "Gamma", path = Path.Combine(Root, "gamma.exe") } });
        using var back = Open();
        var list = await Call(back, "games.list");
        Assert.Equal(["Alpha", "Beta", "Gamma"], list.GetProperty("games").EnumerateArray().Select(g => g.GetProperty("name").GetString()));
        Assert.False(list.GetProperty("artKey").GetBoolean());
        Assert.Equal("custom", (await Named(back, "Gamma")).GetProperty("launcher").GetString());
    }

    [Fact]
    public async Task UnknownMethod_IsRefused()
    {
        using var back = Open();
        Assert.Equal("That isn't something Games does.", (await Assert.ThrowsAsync<Plain>(() => Call(back, "games.dance"))).Message);
    }

    [Fact]
    public async Task Rescan_OnASettingChangeAndOnCall_AndLaunchersOffLeavesASourceOut()
    {
        // The game exists before any gameFolders setting, so the first scan finds nothing.
        Game("Alpha");
        using var back = Open();
        var changed = new List<string>();
        // Subscribed before the setting changes, so neither notification is missed.
        back.Notify += (name, data) => { lock (changed) changed.Add(name); };
        Setting("gameFolders", new[] { Path.Combine(Root, "Games") });
        Until(() => { lock (changed) return changed.Contains("games.changed") && changed.Contains("files.shown"); });
        Assert.Equal("folder", (await Named(back, "Alpha")).GetProperty("launcher").GetString());
        Game("Beta");
        // A rescan on request answers null, and the new folder game appears afterwards.
        Assert.Equal(JsonValueKind.Null, (await Call(back, "games.rescan")).ValueKind);
        await Named(back, "Beta");

        Setting("launchersOff", new[] { "folder" });
        // Turning off the folder source empties the list. .Result blocks inside the polling
        // lambda.
        Until(() => Games(back).Result.Length == 0);
    }

    [Fact]
    public async Task Set_HidesAGame_KeptAfterARestart()
    {
        Folders("Alpha");
        string id;
        using (var back = Open())
        {
            id = (await Named(back, "Alpha")).GetProperty("id").GetString()!;
            await Call(back, "games.set", new { id, hidden = true });
            Assert.Empty((await Call(back, "search.query", new { query = "alp" })).GetProperty("results").EnumerateArray());
            // Setting an unknown id throws Plain.
            await Assert.ThrowsAsync<Plain>(() => Call(back, "games.set", new { id = "folder:gone", hidden = true }));
        }
        // A second back end reads the saved state, so the hidden flag survives.
        using var again = Open();
        Assert.True((await Named(again, "Alpha")).GetProperty("hidden").GetBoolean());
    }

    [Fact]
    public async Task Play_StartsTheLargestProgramInItsFolder_AndRecordsLastPlayed()
    {
        var dir = Game("Alpha", 10);
        // The 500-byte program outweighs the 10-byte game.exe, so it is the one started.
        File.WriteAllBytes(Path.Combine(dir, "alpha-big.exe"), new byte[500]);
        Setting("gameFolders", new[] { Path.Combine(Root, "Games") });
        using var back = Open();
        var id = (await Named(back, "Alpha")).GetProperty("id").GetString();
        Assert.True((await Call(back, "games.play", new { id })).GetProperty("ok").GetBoolean());
        Assert.Equal([Path.Combine(dir, "alpha-big.exe")], OpenedNow(1));
        Assert.True((await Named(back, "Alpha")).GetProperty("lastPlayed").GetInt64() > 0);

        var gone = await Call(back, "games.play", new { id = "folder:gone" });
        // Playing an unknown id answers an error object rather than throwing.
        Assert.Equal("That game isn't in your library anymore.", gone.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Show_OpensTheGamesFolder()
    {
        var dir = Game("Alpha");
        Setting("gameFolders", new[] { Path.Combine(Root, "Games") });
        using var back = Open();
        var id = (await Named(back, "Alpha")).GetProperty("id").GetString();
        Assert.True((await Call(back, "games.show", new { id })).GetProperty("ok").GetBoolean());
        Assert.Equal([dir], OpenedNow(1));
        // Showing the folder does not record a lastPlayed time.
        Assert.Null((await Named(back, "Alpha")).GetProperty("lastPlayed").GetString());
    }

    [Fact]
    public async Task SetArtKey_IsSaved()
    {
        using var back = Open();
        // The key is trimmed before saving, so " abc " is stored as "abc".
        Assert.True((await Call(back, "games.setArtKey", new { key = " abc " })).GetProperty("ok").GetBoolean());
        Assert.True((await Call(back, "games.list")).GetProperty("artKey").GetBoolean());
        Assert.Contains("\"abc\"", File.ReadAllText(Library.StatePath));
    }

    /// <summary>A fake Steam folder whose libraryfolders.vdf names a second library.</summary>
    internal static string Steam(string root)
    {
        var steam = Path.Combine(root, "Steam");
        var apps = Directory.CreateDirectory(Path.Combine(steam, "steamapps")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(root, "Library2", "steamapps")).FullName;
        // Paths are JSON-serialized so the VDF file gets them quoted with any backslashes escaped.
        var both = JsonSerializer.Serialize(Path.Combine(root, "Library2"));
        File.WriteAllText(Path.Combine(apps, "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n \"0\" {{ \"path\" {JsonSerializer.Serialize(steam)} }}\n \"1\" {{ \"path\" {both} }}\n}}\n");
        // The main library holds 620 with StateFlags 4, the second holds 400 with StateFlags 6,
        // and manifest 9 has no name or install folder.
        Manifest(apps, 620, "Portal 2", 4);
        Manifest(second, 400, "Portal", 6);
        File.WriteAllText(Path.Combine(second, "appmanifest_9.acf"), "\"Broken\" { \"appid\" \"9\" }");
        return steam;
    }

    private static void Manifest(string apps, int appid, string name, int flags) =>
        File.WriteAllText(Path.Combine(apps, $"appmanifest_{appid}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appid}\"\n\t\"name\"\t\t\"{name}\"\n\t\"StateFlags\"\t\t\"{flags}\"\n\t\"installdir\"\t\t\"{name}\"\n}}\n");

    [Fact]
    public void SteamScan_ReadsEveryLibrary_SkipsABrokenManifest_AndFlagsUpdates()
    {
        // Both libraries are read and the broken manifest is skipped. Sorting by id puts 400
        // first.
        var games = Library.Steam(Steam(Root)).OrderBy(g => g.Id).ToList();
        Assert.Equal(["steam:400", "steam:620"], games.Select(g => g.Id));
        Assert.Equal(Path.Combine(Root, "Library2", "steamapps", "common", "Portal"), games[0].Folder);
        // StateFlags 6 flags an update, while StateFlags 4 leaves Update null rather than false.
        Assert.True(games[0].Update);
        Assert.Null(games[1].Update);
    }

    [Fact]
    public void AddPlay_AddsEachSessionToThePlayTime()
    {
        Game("Alpha");
        // The Setting delegate answers only gameFolders, so no saved settings file is needed.
        var lib = new Library { Setting = key => key == "gameFolders" ? JsonSerializer.SerializeToElement(new[] { Path.Combine(Root, "Games") }) : null };
        lib.Rescan();
        var id = lib.List().Games.Single().Id;
        // Sessions add up: 42.5 + 10 = 52.5 minutes.
        lib.AddPlay(id, 42.5);
        lib.AddPlay(id, 10);
        Assert.Equal(52.5, lib.List().Games.Single().Minutes);
        // A new Library with no settings still reads the 52.5 minutes from the saved state.
        Assert.Equal(52.5, new Library().List().Games.Single().Minutes);
    }
}
