/*
 * Exercises art lookup and setting, the check that a path lies inside the Art folder, and the FPS
 * tool's setup, status and frame-time CSV parsing. Each test opens a BackEnd through the harness,
 * which gives it a fresh Root and waits for the first saved scan, and reads every answer as JSON
 * through Call.
 */
using System.Net;
using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Games.Tests;

public class ArtFpsTests : Harness
{
    [Fact]
    public async Task Art_NeedsAKeyFirst()
    {
        using var back = Open();
        // This Root is fresh and holds no art key, so games.art answers needsKey with no results
        // instead of searching.
        var art = await Call(back, "games.art", new { id = "steam:620", kind = "cover" });
        Assert.True(art.GetProperty("needsKey").GetBoolean());
        Assert.Empty(art.GetProperty("results").EnumerateArray());
    }

    [Fact]
    public async Task SetArt_TakesSteamGridDbOnly_AndAnEmptyUrlClears_AndUnusedArtIsTidiedAtStart()
    {
        var id = "folder:" + Game("Alpha");
        var cover = Path.Combine(Root, "Art", "alpha", "cover-1.png");
        Directory.CreateDirectory(Path.GetDirectoryName(cover)!);
        File.WriteAllText(cover, "png");
        // cover-0.png sits in the game's art folder but no saved choice names it, so startup
        // removes it while cover-1.png, the chosen cover, stays.
        File.WriteAllText(Path.Combine(Root, "Art", "alpha", "cover-0.png"), "never set");
        File.WriteAllText(Path.Combine(Root, "games.json"), JsonSerializer.Serialize(new { choices = new Dictionary<string, object> { [id] = new { cover } } }));
        Setting("gameFolders", new[] { Path.Combine(Root, "Games") });
        using var back = Open();
        Assert.Equal(cover, (await Named(back, "Alpha")).GetProperty("cover").GetString());
        // Polled for up to ten seconds (200 tries of 50 ms), since Open waits only for the first
        // scan to be saved and not for this removal.
        Until(() => !File.Exists(Path.Combine(Root, "Art", "alpha", "cover-0.png")));
        Assert.True(File.Exists(cover));

        // Three URLs are all refused with the same message: plain http on the right host, a host
        // that merely begins with steamgriddb.com, and an unrelated host.
        foreach (var url in new[] { "http://cdn2.steamgriddb.com/a.png", "https://steamgriddb.com.example.org/a.png", "https://example.org/a.png" })
            Assert.Equal("Art comes from SteamGridDB only.", (await Assert.ThrowsAsync<Plain>(() => Call(back, "games.setArt", new { id, kind = "cover", url }))).Message);

        // An empty url clears the saved choice, so the game then reports a null cover.
        await Call(back, "games.setArt", new { id, kind = "cover", url = "" });
        Assert.Null((await Named(back, "Alpha")).GetProperty("cover").GetString());
    }

    [Fact]
    public void IsCustom_OnlyFilesInsideTheArtFolder()
    {
        Assert.True(Art.IsCustom(Path.Combine(Root, "Art", "steam_620", "cover-1.png")));
        // A sibling folder whose name starts with Art is outside it, and so are the Art folder
        // itself and a path whose .. step leads back out of it.
        Assert.False(Art.IsCustom(Path.Combine(Root, "Art2", "cover-1.png")));
        Assert.False(Art.IsCustom(Path.Combine(Root, "Art")));
        Assert.False(Art.IsCustom(Path.Combine(Root, "Art", "..", "games.json")));
    }

    [Fact]
    public async Task FpsSetup_FailsCleanlyWithNoNetwork()
    {
        // HttpClients that use the default proxy now connect through a loopback port, so the
        // download cannot succeed.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
        using var back = Open();
        var status = await Call(back, "fps.setup");
        Assert.Equal("Couldn't download PresentMon. Check the internet connection, then try again.", status.GetProperty("error").GetString());
        Assert.False(status.GetProperty("installed").GetBoolean());
        Assert.False(File.Exists(Fps.Exe));
    }

    [Fact]
    public async Task FpsStatus_AndAllow_WithoutWindowsPrivileges()
    {
        using var back = Open();
        var status = await Call(back, "fps.status");
        Assert.False(status.GetProperty("installed").GetBoolean());
        Assert.False(status.GetProperty("allowed").GetBoolean());
        // No UAC here: Allow takes its error path and asks nothing.
        var allow = await Call(back, "fps.allow");
        Assert.Equal("Couldn't change it. Try again.", allow.GetProperty("error").GetString());
        Assert.Equal(JsonValueKind.Null, (await Call(back, "fps.status")).GetProperty("signOut").ValueKind);
    }

    [Fact]
    public void Fps_FindsTheFrameTimeColumn_AndCountsOnlyRealFrames()
    {
        // The header is split on commas with the spaces around names trimmed. Here
        // MsBetweenPresents at index 2 is returned although FrameTime follows it, FrameTime alone
        // is found at 1, and a lower-case name gives -1.
        Assert.Equal(2, Fps.Column("Application,ProcessID,MsBetweenPresents,FrameTime"));
        Assert.Equal(1, Fps.Column("Application, FrameTime ,CPUBusy"));
        Assert.Equal(-1, Fps.Column("Application,msbetweenpresents"));
        // 16.67 in column 2 counts as a frame. A zero, an empty or absent field, NA, or a column
        // of -1 does not.
        Assert.True(Fps.Frame("game.exe,1234,16.67", 2));
        Assert.False(Fps.Frame("game.exe,1234,0", 2));
        Assert.False(Fps.Frame("game.exe,1234,", 2));
        Assert.False(Fps.Frame("game.exe,1234", 2));
        Assert.False(Fps.Frame("game.exe,1234,NA", 2));
        Assert.False(Fps.Frame("game.exe,1234,16.67", -1));
    }
}
