/*
 * Gives each IPC method the games package answers a string name, so callers and BackEnd.Call match
 * the same text. "games.changed" names the notification BackEnd sends when the library changes,
 * not a method it dispatches. The private constructor leaves only the constants usable.
 */
using Bridge.Kit.Ipc;

namespace Bridge.Games;

/// <summary>The methods the games package serves.</summary>
public sealed class Methods : Bridge.Kit.Ipc.Methods
{
    public const string GamesList = "games.list";
    public const string GamesPlay = "games.play";
    public const string GamesSet = "games.set";
    public const string GamesChanged = "games.changed";
    public const string GamesShow = "games.show";
    public const string GamesArt = "games.art";
    public const string GamesSetArt = "games.setArt";
    public const string GamesSetArtKey = "games.setArtKey";
    public const string GamesClose = "games.close";
    public const string GamesLaunchers = "games.launchers";
    public const string GamesOpenLauncher = "games.openLauncher";
    public const string GamesRescan = "games.rescan";
    public const string FpsStatus = "fps.status";
    public const string FpsSetup = "fps.setup";
    public const string FpsAllow = "fps.allow";

    private Methods() { }
}
