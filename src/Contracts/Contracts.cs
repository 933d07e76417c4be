/*
 * JSON message shapes, each property bound to a camelCase wire name by JsonPropertyName. Several
 * classes wrap others: GamesList holds GameItem entries, GamesLaunchers holds GameLauncher
 * entries, and GamesArt holds GameArtChoice results. Nullable properties let a reader tell a field
 * that was left out from one sent as false or zero. String and list properties start as "" or an
 * empty list, so a message that omits them still yields non-null values.
 */
using System.Text.Json.Serialization;

namespace Bridge.Games.Contracts;

/// <summary>
/// Carries a single string under "key". It is empty when the message leaves it out.
/// </summary>
public sealed class GamesKey { [JsonPropertyName("key")] public string Key { get; set; } = ""; }

public sealed class GamesList
{
    /// <summary>
    /// Starts as an empty list, so a list with no "games" property deserializes to zero games
    /// rather than to null.
    /// </summary>
    [JsonPropertyName("games")]   public List<GameItem> Games { get; set; } = new();
    /// <summary>
    /// Nullable, so an absent flag stays distinguishable from an explicit false.
    /// </summary>
    [JsonPropertyName("artKey")]  public bool? ArtKey { get; set; }
}

public sealed class GamesLaunchers { [JsonPropertyName("items")] public List<GameLauncher> Items { get; set; } = new(); }

public sealed class GameItem
{
    [JsonPropertyName("id")]           public string Id { get; set; } = "";
    [JsonPropertyName("name")]         public string Name { get; set; } = "";
    [JsonPropertyName("launcher")]     public string Launcher { get; set; } = "";
    [JsonPropertyName("launcherName")] public string? LauncherName { get; set; }
    [JsonPropertyName("folder")]       public string Folder { get; set; } = "";
    [JsonPropertyName("cover")]        public string? Cover { get; set; }
    [JsonPropertyName("hero")]         public string? Hero { get; set; }
    [JsonPropertyName("logo")]         public string? Logo { get; set; }
    /// <summary>
    /// Hidden, Update and Running are nullable, so null means the field was not sent at all.
    /// </summary>
    [JsonPropertyName("hidden")]       public bool? Hidden { get; set; }
    /// <summary>Unix time in milliseconds.</summary>
    [JsonPropertyName("lastPlayed")]   public long? LastPlayed { get; set; }
    [JsonPropertyName("update")]       public bool? Update { get; set; }
    /// <summary>Play time.</summary>
    [JsonPropertyName("minutes")]      public double? Minutes { get; set; }
    [JsonPropertyName("running")]      public bool? Running { get; set; }
}

public sealed class GameLauncher
{
    [JsonPropertyName("id")]    public string Id { get; set; } = "";
    [JsonPropertyName("name")]  public string Name { get; set; } = "";
    [JsonPropertyName("icon")]  public string Icon { get; set; } = "";
}

public sealed class GameId { [JsonPropertyName("id")] public string Id { get; set; } = ""; }

public sealed class LauncherId { [JsonPropertyName("id")] public string Id { get; set; } = ""; }

public sealed class GamesSet
{
    [JsonPropertyName("id")]      public string Id { get; set; } = "";
    [JsonPropertyName("hidden")]  public bool? Hidden { get; set; }
}

public sealed class GamesResult
{
    /// <summary>
    /// Running.Close returns Ok false with a message in Error when the game is not running. On
    /// success it returns Ok true and leaves Error null.
    /// </summary>
    [JsonPropertyName("ok")]     public bool Ok { get; set; }
    [JsonPropertyName("error")]  public string? Error { get; set; }
}

public sealed class GamesArtAsk
{
    /// <summary>
    /// Kind is a plain string with no fixed set of values here. Query and Name are optional.
    /// </summary>
    [JsonPropertyName("id")]     public string Id { get; set; } = "";
    [JsonPropertyName("kind")]   public string Kind { get; set; } = "";
    [JsonPropertyName("query")]  public string? Query { get; set; }
    [JsonPropertyName("name")]   public string? Name { get; set; }
}

public sealed class GamesArtSet
{
    [JsonPropertyName("id")]    public string Id { get; set; } = "";
    [JsonPropertyName("kind")]  public string Kind { get; set; } = "";
    [JsonPropertyName("url")]   public string Url { get; set; } = "";
}

public sealed class GamesArt
{
    [JsonPropertyName("results")]   public List<GameArtChoice> Results { get; set; } = new();
    /// <summary>
    /// A plain bool, so it is false whenever the field is absent.
    /// </summary>
    [JsonPropertyName("needsKey")]  public bool NeedsKey { get; set; }
    [JsonPropertyName("error")]     public string? Error { get; set; }
}

public sealed class GameArtChoice
{
    [JsonPropertyName("url")]    public string Url { get; set; } = "";
    [JsonPropertyName("thumb")]  public string Thumb { get; set; } = "";
    /// <summary>
    /// Width and height are doubles, not integers.
    /// </summary>
    [JsonPropertyName("w")]      public double W { get; set; }
    [JsonPropertyName("h")]      public double H { get; set; }
}

public sealed class FpsStatus
{
    [JsonPropertyName("installed")]  public bool Installed { get; set; }
    [JsonPropertyName("allowed")]    public bool Allowed { get; set; }
    /// <summary>
    /// Installed and Allowed are required bools. SignOut and Error are optional.
    /// </summary>
    [JsonPropertyName("signOut")]    public bool? SignOut { get; set; }
    [JsonPropertyName("error")]      public string? Error { get; set; }
}
