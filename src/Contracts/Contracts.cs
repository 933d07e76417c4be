using System.Text.Json.Serialization;

namespace Bridge.Games.Contracts;

public sealed class GamesKey { [JsonPropertyName("key")] public string Key { get; set; } = ""; }

public sealed class GamesList
{
    [JsonPropertyName("games")]   public List<GameItem> Games { get; set; } = new();
    /// <summary>
    /// This value is nullable, so null can be sent on its own, apart from true and false.
    /// </summary>
    [JsonPropertyName("artKey")]  public bool? ArtKey { get; set; }
}

public sealed class GamesLaunchers { [JsonPropertyName("items")] public List<GameLauncher> Items { get; set; } = new(); }
