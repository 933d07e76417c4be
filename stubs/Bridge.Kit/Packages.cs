// Stand-in for the hub's kit (Bridge.Kit): a package's settings and its backup hooks. Not the hub's own code.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>One package's settings, kept in &lt;Paths.Root&gt;/&lt;id&gt;.settings.json.</summary>
public sealed class PackageStore
{
    // One store per file, so a test that moves Paths.Root gets a store of its own.
    private static readonly ConcurrentDictionary<string, PackageStore> Stores = new();
    private readonly object _lock = new();
    private readonly string _path;
    private JsonObject? _settings;

    private PackageStore(string path) => _path = path;

    public static PackageStore For(string id) => Stores.GetOrAdd(Path.Combine(Paths.Root, id + ".settings.json"), path => new PackageStore(path));

    /// <summary>The stores opened in this process: the ones the hub's settings.set goes to.</summary>
    internal static ICollection<PackageStore> Opened => Stores.Values;

    public event Action<string>? SettingChanged;

    public JsonElement? Setting(string key)
    {
        lock (_lock) return Load()[key] is { } v ? JsonSerializer.SerializeToElement(v) : null;
    }

    /// <summary>The hub saves a setting the user changed, then tells the package.</summary>
    public void Set(string key, JsonElement? value)
    {
        lock (_lock)
        {
            var settings = Load();
            settings[key] = value is { } v ? JsonNode.Parse(v.GetRawText()) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", settings.ToJsonString());
            File.Move(_path + ".tmp", _path, true);
        }
        SettingChanged?.Invoke(key);
    }

    private JsonObject Load() => _settings ??= File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new() : new();
}

public static class PackageHooks
{
    /// <summary>A package's own data that goes into the hub's backups, beside its settings.</summary>
    public interface IMoreData
    {
        void ExportTo(string folder);
        void ImportFrom(string folder);
        void Reset();
    }
}
