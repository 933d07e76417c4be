/*
 * Tests the back end's other jobs: closing a game, finding and opening launchers, search ranking
 * and opening, the phone's permission gate, backup export, import and reset, the Vdf reader,
 * overlay text, and the program run as a child process that answers JSON lines on stdin.
 * In-process tests use the harness's Open and Call. The Program tests start the built assembly
 * with dotnet, pass Root through BRIDGE_ROOT, and pick their replies out of stdout by the id
 * prefix. The last one also starts a local web service from the stubs folder and sends HTTPS
 * through it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Games.Tests;

public class JobsTests : Harness
{
    /// <summary>The program as the hub starts it, with its data in Root.</summary>
    private ProcessStartInfo ProgramStart()
    {
        // All three streams are redirected so the test can write requests and read both replies
        // and log lines. BRIDGE_ROOT stands in for Paths.Root, which a child process does not
        // share.
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(BackEnd).Assembly.Location}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["BRIDGE_ROOT"] = Root;
        return psi;
    }

    /// <summary>
    /// Returns the result names in the order the back end ranked them.
    /// </summary>
    private static async Task<string[]> Search(BackEnd back, string query) =>
        [.. (await Call(back, "search.query", new { query })).GetProperty("results").EnumerateArray().Select(r => r.GetProperty("name").GetString()!)];

    [Fact]
    public async Task Close_AGameThatIsNotRunning()
    {
        Folders("Alpha");
        using var back = Open();
        var id = (await Named(back, "Alpha")).GetProperty("id").GetString();
        // Closing a game that was never started answers an error object instead of throwing.
        Assert.Equal("It isn't running. Start it first.", (await Call(back, "games.close", new { id })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Launchers_ListsTheOnesFound_WithIcons_AndOpensThem()
    {
        var was = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Root;   // Program Files is empty here, so its paths are read from the working folder.
        try
        {
            // On Unix the backslash is not a path separator, so this creates a single file
            // directly in Root whose name is the whole relative path.
            File.WriteAllText(@"Battle.net\Battle.net Launcher.exe", "");
            using var back = Open();
            var battle = (await Call(back, "games.launchers")).GetProperty("items").EnumerateArray().Single(l => l.GetProperty("id").GetString() == "battlenet");
            // The launcher's icon comes back as a PNG data URL.
            Assert.StartsWith("data:image/png;base64,", battle.GetProperty("icon").GetString());
            Assert.True((await Call(back, "games.openLauncher", new { id = "battlenet" })).GetProperty("ok").GetBoolean());
            // The recording xdg-open received the launcher's full path under Root.
            Assert.Equal([Path.Combine(Root, @"Battle.net\Battle.net Launcher.exe")], OpenedNow(1));
            // A launcher id whose program is not found answers an error object.
            Assert.Equal("That launcher isn't installed any more.", (await Call(back, "games.openLauncher", new { id = "gog" })).GetProperty("error").GetString());
        }
        finally { Environment.CurrentDirectory = was; }
    }

    [Fact]
    public async Task Search_RanksStartsThenWordsThenContains_RecentFirst_NoHidden_AtMostFour()
    {
        // The names are chosen to land in each ranking tier: Portal and Portal Two start with the
        // query, Big Portal has a word that starts with it, Airport and Sportsball only contain
        // it, and Doom does not match.
        Folders("Airport", "Big Portal", "Doom", "Portable", "Portal", "Portal Two", "Sportsball");
        using var back = Open();
        await Call(back, "games.set", new { id = (await Named(back, "Portable")).GetProperty("id").GetString(), hidden = true });
        await Call(back, "games.play", new { id = (await Named(back, "Portal Two")).GetProperty("id").GetString() });
        // The query is trimmed to port. Portable is hidden, and Portal Two was just played, so it
        // leads its tier. Only four names are returned, so Sportsball, also a contains match, is
        // cut off.
        Assert.Equal(["Portal Two", "Portal", "Big Portal", "Airport"], await Search(back, " port "));
        Assert.Empty(await Search(back, ""));
        Assert.Empty(await Search(back, "zelda"));
    }

    [Fact]
    public async Task SearchOpen_ShowsASteamGameWithAnUpdate_AndPlaysTheRest()
    {
        // Writes manifests for 400 with StateFlags 6, which is read as needing an update, and for
        // 620 with StateFlags 4.
        LibraryTests.Steam(Root);
        var was = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Root;   // Steam's folder falls back to Program Files (x86), empty here.
        BackEnd back;
        // The working folder is restored right after Open, so only the first scan reads from Root.
        try { back = Open(); }
        finally { Environment.CurrentDirectory = was; }
        using (back)
        {
            await Call(back, "search.open", new { id = "steam:400" });
            await Call(back, "search.open", new { id = "steam:620" });
            // The game with an update opens its details page and the other is run. Order() is
            // needed because the shell records each launch on its own, so their order can vary.
            Assert.Equal(["steam://nav/games/details/400", "steam://rungameid/620"], OpenedNow(2).Order());
            // An id missing from the library throws Plain instead of answering an error object.
            Assert.Equal("That game isn't in your library anymore.", (await Assert.ThrowsAsync<Plain>(() => Call(back, "search.open", new { id = "steam:1" }))).Message);
        }
    }

    [Fact]
    public async Task Phone_ListsAlways_PlaysOnlyWithPermission_AndNothingElse()
    {
        Folders("Alpha");
        using var back = Open();
        // Built as a JsonElement because CallFromPhone takes parameters already serialized.
        var id = JsonSerializer.SerializeToElement(new { id = (await Named(back, "Alpha")).GetProperty("id").GetString() });
        // Listing works even with an empty permission list.
        Assert.IsType<Contracts.GamesList>(await back.CallFromPhone("games.list", null, []));
        // Holding only games.list, the phone is refused games.play.
        Assert.Equal("This phone can only look at your games.", (await Assert.ThrowsAsync<Plain>(() => back.CallFromPhone("games.play", id, ["games.list"]))).Message);
        // With games.play granted, the phone can start the game.
        Assert.True(((Contracts.GamesResult)(await back.CallFromPhone("games.play", id, ["games.play"]))!).Ok);
        // games.set is refused even with a permission granted, because it is not a phone method at
        // all.
        Assert.Equal("That is done in Games on your PC.", (await Assert.ThrowsAsync<Plain>(() => back.CallFromPhone("games.set", id, ["games.play"]))).Message);
    }

    [Fact]
    public async Task Backup_ExportsImportsAndResets()
    {
        Folders("Alpha");
        var backup = new Backup();
        var saved = Path.Combine(Root, "backup");
        using (var back = Open())
        {
            var id = (await Named(back, "Alpha")).GetProperty("id").GetString();
            // The export is taken while the game is hidden, and then the game is unhidden, so the
            // live state differs from the backup.
            await Call(back, "games.set", new { id, hidden = true });
            backup.ExportTo(saved);
            await Call(back, "games.set", new { id, hidden = false });
        }
        // The export keeps games.json under a more subfolder.
        Assert.True(File.Exists(Path.Combine(saved, "more", "games.json")));

        var damaged = Directory.CreateDirectory(Path.Combine(Root, "damaged", "more")).FullName;
        // The backup is cut off mid-object, so it is not valid JSON.
        File.WriteAllText(Path.Combine(damaged, "games.json"), "{\"choices\":");
        var before = File.ReadAllText(Library.StatePath);
        // ImportFrom takes the folder above more. A damaged backup is refused and the state file
        // stays byte for byte the same.
        backup.ImportFrom(Path.GetDirectoryName(damaged)!);
        Assert.Equal(before, File.ReadAllText(Library.StatePath));

        backup.ImportFrom(saved);
        // A valid import first copies the current state beside it with a .before-import suffix.
        Assert.Equal(before, File.ReadAllText(Library.StatePath + ".before-import"));
        // A new back end reads the imported state, so the game is hidden again.
        using (var back = Open()) Assert.True((await Named(back, "Alpha")).GetProperty("hidden").GetBoolean());

        Directory.CreateDirectory(Path.Combine(Root, "Art", "x"));
        backup.Reset();
        // Reset removes the state, its pre-import copy and the whole Art folder.
        Assert.False(File.Exists(Library.StatePath) || File.Exists(Library.StatePath + ".before-import") || Directory.Exists(Path.Combine(Root, "Art")));
    }

    [Fact]
    public void Backup_TakesOnlyAJsonObject()
    {
        Assert.True(Backup.IsObject("{\"a\":[1]}"u8.ToArray()));
        Assert.False(Backup.IsObject("[1]"u8.ToArray()));
        Assert.False(Backup.IsObject("{\"a\":"u8.ToArray()));
        // Sixty-five nested arrays are well formed yet refused, so a depth limit below 65 applies.
        Assert.False(Backup.IsObject(Encoding.UTF8.GetBytes(new string('[', 65) + new string(']', 65))));
    }

    [Fact]
    public void Vdf_ReadsNestsCommentsAndEscapes_AndForgivesAnUnclosedBrace()
    {
        // The input has a comment line holding quoted tokens, escaped quotes, tab and backslash, a
        // nested block, the key appid twice in different case, and a root brace that is never
        // closed.
        var vdf = Vdf.Parse("\"AppState\"\n{\n  // a comment \"x\" \"y\"\n  \"appid\" \"620\"\n  \"name\" \"Say \\\"hi\\\"\\tnow\\\\\"\n" +
                            "  \"UserConfig\" { \"language\" \"english\" }\n  \"AppID\" \"621\"\n");
        // The later AppID overrides appid because keys match without regard to case, which gives
        // 621.
        Assert.Equal(621, vdf.Child("AppState")!.Num("appid"));
        Assert.Equal("Say \"hi\"\tnow\\", vdf.Child("AppState")!.Str("name"));
        Assert.Equal("english", vdf.Child("appstate", "userconfig")!.Str("language"));
        // Child returns null for a key that holds a string rather than a block.
        Assert.Null(vdf.Child("AppState", "name"));
        // Quoted tokens inside the comment are not read as keys.
        Assert.Null(vdf.Child("AppState")!.Str("x"));
        // Num gives 0 for a value that is not a number.
        Assert.Equal(0, vdf.Child("AppState")!.Num("name"));
    }

    [Fact]
    public void Overlay_TemperatureFollowsThePercentage()
    {
        Assert.Equal(" 85°", Overlay.cn(85.4));
        Assert.Equal("", Overlay.cn(null));
    }

    /// <summary>The program as the hub starts it, with the overlay forced on and the screen written to a file.</summary>
    [Fact]
    public void Program_AnswersOnStdin_AndDrawsTheOverlayPanel()
    {
        // Written before the process starts, so the program reads the bottom-left corner and glass
        // off at launch.
        File.WriteAllText(Path.Combine(Root, "bridge-games.settings.json"), "{\"overlayCorner\":\"bottom-left\",\"overlayGlass\":false}");
        var frame = Path.Combine(Root, "frame.pam");
        var psi = ProgramStart();
        // BRIDGE_OVERLAY_TEST forces the overlay on, and BRIDGE_SCREEN sends the drawn frame to a
        // PAM file instead of the screen.
        psi.Environment["BRIDGE_OVERLAY_TEST"] = "1";
        psi.Environment["BRIDGE_SCREEN"] = frame;
        using var p = Process.Start(psi)!;
        var err = new List<string>();
        // Stderr arrives on another thread, so the list is locked both here and where it is read.
        p.ErrorDataReceived += (_, e) => { if (e.Data is { } l) lock (err) err.Add(l); };
        p.BeginErrorReadLine();
        p.StandardInput.WriteLine("{\"id\":1,\"method\":\"games.list\"}");
        string line;
        // Other output can come before the reply, so lines are skipped until one begins with id 1.
        do line = p.StandardOutput.ReadLine()!; while (!line.StartsWith("{\"id\":1"));
        // No game folders are set and no art key is saved, so the list is empty and artKey is
        // false.
        Assert.Equal("{\"id\":1,\"result\":{\"games\":[],\"artKey\":false}}", line);
        Until(() => File.Exists(frame));
        // Closing stdin ends the program, and it should exit with code 0 within ten seconds.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(10000));
        p.WaitForExit();   // and stderr read to its end
        Assert.Equal(0, p.ExitCode);

        lock (err)
        {
            // Log lines containing info are dropped, which leaves the text the overlay drew.
            var texts = err.Where(l => !l.Contains(" info ")).ToList();
            // The test switch shows every metric with a reading, whatever overlayShows says.
            Assert.Equal(["CPU", "GPU", "RAM"], texts.Where(t => t.All(char.IsUpper)).Distinct());
            Assert.Contains(texts, t => t.EndsWith('%'));
        }
        var pam = File.ReadAllBytes(frame);
        var head = Encoding.ASCII.GetString(pam, 0, 80).Split('\n');
        // The first four header lines are fixed, including the comment line the program writes,
        // and the frame is 116 by 100.
        Assert.Equal(["P7", "# AT 24 956", "WIDTH 116", "HEIGHT 100"], head[..4]);
        // The pixels are the last 116 × 100 × 4 = 46,400 bytes, four bytes per pixel, with alpha
        // fourth.
        var pixels = pam.AsSpan(pam.Length - 116 * 100 * 4);
        Assert.Equal(0, pixels[3]);                                   // the rounded corner is clear
        // Row 50, column 58 gives (50 × 116 + 58) × 4 + 3 = 23,435, the alpha byte of that pixel.
        Assert.Equal(239, pixels[(50 * 116 + 58) * 4 + 3]);           // the middle is solid, without glass
    }

    [Fact]
    public void Program_SearchesArt_SetsIt_AndInstallsPresentMon_ThroughTheWebStandIn()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "Bridge.Games.slnx"))) repo = Path.GetDirectoryName(repo)!;
        // The build configuration comes from this assembly, so that dotnet run --no-build uses the
        // same one.
        var config = typeof(JobsTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        // Binding to port 0 lets the system pick a free port, which is freed again here for the
        // web service to take.
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var ca = Path.Combine(Root, "ca.pem");
        // The service gets the port, the path where it writes its CA certificate, and the art key
        // it accepts. The test project's build output is used, not rebuilt.
        var web = Process.Start(new ProcessStartInfo("dotnet", ["run", "--project", Path.Combine(repo, "stubs", "WebServices"), "--no-build", "-c", config, "--", $"{port}", ca, "mykey"])
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            web.BeginErrorReadLine();
            // Waits until the service reports it is listening before anything is sent to it.
            Assert.StartsWith("listening", web.StandardOutput.ReadLine());
            var games = Game("Harbor Lights");
            // The setting names Root/Games, the parent of the game's folder.
            File.WriteAllText(Path.Combine(Root, "bridge-games.settings.json"), JsonSerializer.Serialize(new { gameFolders = new[] { Path.GetDirectoryName(games) } }));
            var psi = ProgramStart();
            psi.Environment["HTTPS_PROXY"] = $"http://127.0.0.1:{port}";
            // HTTPS_PROXY sends the program's HTTPS requests to the local service, and
            // SSL_CERT_FILE makes the program trust that service's CA.
            psi.Environment["SSL_CERT_FILE"] = ca;
            using var p = Process.Start(psi)!;
            p.BeginErrorReadLine();
            var id = 0;
            // Each call takes the next id, writes one request line, skips output until the reply
            // with that id arrives, and returns its result.
            JsonElement Ask(string method, object param)
            {
                p.StandardInput.WriteLine(JsonSerializer.Serialize(new { id = ++id, method, @params = param }));
                string line;
                do line = p.StandardOutput.ReadLine()!; while (!line.StartsWith($"{{\"id\":{id},"));
                return JsonDocument.Parse(line).RootElement.GetProperty("result");
            }

            // The same key that was passed to the web service, so art searches are accepted.
            Ask("games.setArtKey", new { key = "mykey" });
            var game = $"folder:{games}";
            var art = Ask("games.art", new { id = game, kind = "cover", name = "Harbor Lights" }).GetProperty("results");
            // The service returns two covers in this order, compared here by file name only.
            Assert.Equal(["harbor-lights-grid-660x930", "harbor-lights-grid-600x900"], art.EnumerateArray().Select(a => Path.GetFileNameWithoutExtension(a.GetProperty("url").GetString())));
            // Setting the first URL downloads that image into Root/Art, and the answer carries the
            // updated game list.
            var set = Ask("games.setArt", new { id = game, kind = "cover", url = art[0].GetProperty("url").GetString() });
            var cover = set.GetProperty("games").EnumerateArray().Single(g => g.GetProperty("id").GetString() == game).GetProperty("cover").GetString()!;
            Assert.StartsWith(Path.Combine(Root, "Art"), cover);
            Assert.True(File.Exists(cover));
            Assert.True(Ask("fps.setup", new { }).GetProperty("installed").GetBoolean());
            // The installed file must hold exactly the bytes the local service serves.
            Assert.Equal("MZ\r\nStand-in for PresentMon-2.3.0-x64.exe, served by stubs/WebServices for testing; not PresentMon.\r\n",
                File.ReadAllText(Path.Combine(Root, "Tools", "PresentMon.exe")));
            p.StandardInput.Close();
            Assert.True(p.WaitForExit(10000));
        }
        finally
        {
            // Kill(true) ends the whole process tree, since dotnet run starts the service as its
            // own child.
            web.Kill(true);
            web.WaitForExit();
        }
    }
}
