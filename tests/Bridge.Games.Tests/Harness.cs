using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

// Paths.Root, the working folder and PATH are the process's own, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Games.Tests;

/// <summary>Each test gets a fresh Paths.Root. What the package opens through the shell goes to a
/// recording xdg-open first on PATH, so a test can read what was started.</summary>
public abstract class Harness : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("games-").FullName;
    private static readonly string Shell = Directory.CreateTempSubdirectory("games-shell-").FullName;
    protected static readonly string Opened = Path.Combine(Shell, "opened");

    static Harness()
    {
        var open = Path.Combine(Shell, "xdg-open");
        File.WriteAllText(open, $"#!/bin/sh\necho \"$1\" >> '{Opened}'\n");
        File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Shell + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    protected Harness()
    {
        Paths.Root = Root;
        File.Delete(Opened);
    }

    /// <summary>What was opened through the shell, once that many have been; the shell runs on its own.</summary>
    protected static string[] OpenedNow(int count)
    {
        Until(() => File.Exists(Opened) && File.ReadAllLines(Opened).Length >= count);
        return File.ReadAllLines(Opened);
    }

    protected static void Setting(string key, object value) =>
        PackageStore.For("bridge-games").Set(key, JsonSerializer.SerializeToElement(value));

    /// <summary>A game folder's subfolder with a program of that many bytes at its top.</summary>
    protected string Game(string name, int size = 10, string exe = "game.exe")
    {
        var dir = Directory.CreateDirectory(Path.Combine(Root, "Games", name)).FullName;
        File.WriteAllBytes(Path.Combine(dir, exe), new byte[size]);
        return dir;
    }

    /// <summary>Game folders' games, each with a program, and the setting that names their folder.</summary>
    protected void Folders(params string[] names)
    {
        foreach (var n in names) Game(n);
        Setting("gameFolders", new[] { Path.Combine(Root, "Games") });
    }

    /// <summary>The back end as the host opens it, once its first scan has been saved.</summary>
    internal static BackEnd Open()
    {
        var before = File.Exists(Library.StatePath) ? File.GetLastWriteTimeUtc(Library.StatePath) : default;
        var back = new BackEnd();
        Until(() => File.Exists(Library.StatePath) && File.GetLastWriteTimeUtc(Library.StatePath) != before);
        return back;
    }

    internal static void Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
        Assert.True(done());
    }

    internal static async Task<JsonElement> Call(BackEnd back, string method, object? param = null) =>
        JsonSerializer.SerializeToElement(await back.Call(method, param is null ? null : JsonSerializer.SerializeToElement(param)), Rpc.Json);

    internal static async Task<JsonElement[]> Games(BackEnd back) => [.. (await Call(back, "games.list")).GetProperty("games").EnumerateArray()];

    internal static async Task<JsonElement> Named(BackEnd back, string name) => (await Games(back)).Single(g => g.GetProperty("name").GetString() == name);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
