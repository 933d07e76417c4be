using System.Text.Json;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Games;

/// <summary>
/// Carries the library's saved choices in a backup's "more" folder and puts them back on import.
/// </summary>
internal sealed class Backup : PackageHooks.IMoreData
{
    private const string Name = "games.json";

    public void ExportTo(string folder)
    {
        if (!File.Exists(Library.StatePath)) return; // nothing to carry over yet
        Directory.CreateDirectory(Path.Combine(folder, "more"));
        File.Copy(Library.StatePath, Path.Combine(folder, "more", Name), overwrite: true);
    }

    public void ImportFrom(string folder)
    {
        var path = Path.Combine(folder, "more", Name);
        // Files over 16 MB are skipped without a word, like a missing one.
        if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024) return;
        // A damaged file is refused here rather than found broken later.
        if (!IsObject(File.ReadAllBytes(path)))
        { Log.Warn("backup: the games choices in it are damaged; none were restored"); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(Library.StatePath)!);
        // Set the current file aside first, so there's a way back.
        if (File.Exists(Library.StatePath)) File.Copy(Library.StatePath, Library.StatePath + ".before-import", true);
        // Copying to a temp file and moving it over means the state file is never left
        // half-written.
        File.Copy(path, Library.StatePath + ".tmp", true);
        File.Move(Library.StatePath + ".tmp", Library.StatePath, true);
        Log.Info("backup: games choices restored");
    }

    /// <summary>Is it a settings document at all — a JSON object.</summary>
    internal static bool IsObject(byte[] bytes)
    {
        // Only malformed JSON is caught; an I/O error while parsing would still be thrown.
        try { using var doc = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 }); return doc.RootElement.ValueKind == JsonValueKind.Object; }
        catch (JsonException) { return false; }
    }

    public void Reset()
    {
        // Deleted, rather than refilled with an empty library, so the next opening
        // looks for games again, exactly as on a fresh machine. The safety copy
        // from an import and the custom art go with it.
        foreach (var p in new[] { Library.StatePath, Library.StatePath + ".before-import" })
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn($"reset: {Path.GetFileName(p)}: {e.GetType().Name}"); }
        // This is the same folder Art uses, removed with all its contents.
        try { var art = Path.Combine(Paths.Root, "Art"); if (Directory.Exists(art)) Directory.Delete(art, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("reset: the art folder: " + e.GetType().Name); }
    }
}
