// Stand-in for the hub's kit (Bridge.Kit): where a package keeps its files, its log, and plain words for
// errors. Not the hub's own code.
namespace Bridge.Kit.Storage;

public static class Paths
{
    /// <summary>The folder all of the hub's data lives in: env BRIDGE_ROOT, else the user's local app data.</summary>
    public static string Root { get; set; } = Environment.GetEnvironmentVariable("BRIDGE_ROOT") is { Length: > 0 } root
        ? root : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridge");

    public static string PowerShell => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
}

/// <summary>The package's log; the hub keeps it, this stand-in writes it to stderr.</summary>
public static class Log
{
    private static readonly object Lock = new();

    public static void Info(string message) => Write("info", message);
    public static void Warn(string message) => Write("warn", message);
    public static void Error(string message, Exception e) => Write("error", $"{message}: {e}");

    private static void Write(string level, string message)
    {
        lock (Lock) Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
    }
}

public static class Errors
{
    /// <summary>A short plain sentence for the user about what went wrong; the details go to the log.</summary>
    public static string Plain(Exception e, string what)
    {
        Log.Warn($"{what}: {e.GetType().Name}: {e.Message}");
        return e switch
        {
            FileNotFoundException or DirectoryNotFoundException => "It wasn't found.",
            System.ComponentModel.Win32Exception { NativeErrorCode: 2 or 3 } => "It wasn't found.",
            UnauthorizedAccessException => "Access was denied.",
            System.ComponentModel.Win32Exception { NativeErrorCode: 5 or 13 } => "Access was denied.",
            HttpRequestException => "The connection failed.",
            TaskCanceledException or TimeoutException => "It took too long to answer.",
            _ => "Something went wrong.",
        };
    }
}

public static class Names
{
    /// <summary>A name that is safe as a folder on any file system, for an id such as "steam:620".</summary>
    public static string Folder(string id)
    {
        var name = new string(id.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray()).Trim(' ', '.');
        return name.Length == 0 ? "_" : name;
    }
}
