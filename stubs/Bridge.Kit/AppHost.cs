// Stand-in for the hub (Bridge Connect) that starts a package as its own process. Not the hub's own code:
// it creates the package's back end, then talks to it in JSON lines on stdin and stdout, one object a line.
//   in:  {"id":1,"method":"games.list","params":{...}}          a call from the hub
//        {"id":2,"method":"games.play","params":{...},"phone":["games.play"]}   a call from a paired phone
//        settings.set {key, value}, backup.export/import {folder}, backup.reset   the hub's own
//   out: {"id":1,"result":...} or {"id":1,"error":"..."}, and {"event":name,"data":...} for each event.
// After backup.import or backup.reset the back end is opened anew. The end of stdin disposes it and ends
// the process. Logs go to stderr.
using System.Text.Json;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Kit;

public static class AppHost
{
    private static readonly object WriteLock = new();

    public static int Run(string[] args, Func<IBackEnd> backEnd, PackageHooks.IMoreData? more, Action? ui)
    {
        var back = Open(backEnd);
        var loop = Task.Run(async () =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // After a backup is restored or reset, the hub opens the package anew on what is on disk.
                if (await Answer(back, more, line) is "backup.import" or "backup.reset") { back.Dispose(); back = Open(backEnd); }
            }
        });
        ui?.Invoke();
        loop.Wait();
        back.Dispose();
        return 0;
    }

    private static IBackEnd Open(Func<IBackEnd> backEnd)
    {
        var back = backEnd();
        back.Notify += (name, data) => Write(new { @event = name, data });
        return back;
    }

    // Answers one line; gives the method of a call that went through.
    private static async Task<string?> Answer(IBackEnd back, PackageHooks.IMoreData? more, string line)
    {
        JsonElement? id = null;
        try
        {
            var call = JsonDocument.Parse(line).RootElement;
            id = call.TryGetProperty("id", out var i) ? i : null;
            var method = call.GetProperty("method").GetString() ?? "";
            JsonElement? param = call.TryGetProperty("params", out var p) ? p : null;
            object? result;
            if (call.TryGetProperty("phone", out var phone))
                result = back is IMobileBackEnd mobile
                    ? await mobile.CallFromPhone(method, param, phone.Deserialize<List<string>>() ?? [])
                    : throw new Plain("That is done on your PC.");
            else result = method switch
            {
                "settings.set" => Setting(param),
                "backup.export" => Hook(more, m => m.ExportTo(Folder(param))),
                "backup.import" => Hook(more, m => m.ImportFrom(Folder(param))),
                "backup.reset" => Hook(more, m => m.Reset()),
                _ => await back.Call(method, param),
            };
            Write(new { id, result });
            return method;
        }
        catch (Plain e) { Write(new { id, error = e.Message }); }
        catch (Exception e)
        {
            Log.Error("host: " + line, e);
            Write(new { id, error = "Something went wrong." });
        }
        return null;
    }

    // The hub saves the setting for the package and tells it.
    private static object? Setting(JsonElement? param)
    {
        var key = param?.GetProperty("key").GetString() ?? throw new Plain("Which setting?");
        JsonElement? value = param.Value.TryGetProperty("value", out var v) ? v : null;
        foreach (var store in PackageStore.Opened) store.Set(key, value);
        return null;
    }

    private static string Folder(JsonElement? param) => param?.GetProperty("folder").GetString() ?? throw new Plain("Which folder?");

    private static object? Hook(PackageHooks.IMoreData? more, Action<PackageHooks.IMoreData> act)
    {
        act(more ?? throw new Plain("This package keeps nothing in backups."));
        return null;
    }

    private static void Write(object message)
    {
        var json = JsonSerializer.Serialize(message, Rpc.Json);
        lock (WriteLock) { Console.Out.WriteLine(json); Console.Out.Flush(); }
    }
}
