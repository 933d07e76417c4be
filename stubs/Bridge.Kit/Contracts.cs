// Stand-in for the hub's kit (Bridge.Kit): the contracts a package and the hub share, with only the
// members the games package uses. Not the hub's own code.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Kit
{
    /// <summary>A package's back end: the hub sends it method calls and listens to its events.</summary>
    public interface IBackEnd : IDisposable
    {
        Task<object?> Call(string method, JsonElement? param);
        event Action<string, object?>? Notify;
    }

    /// <summary>A back end that also answers a paired phone, within the permissions the phone was given.</summary>
    public interface IMobileBackEnd
    {
        Task<object?> CallFromPhone(string method, JsonElement? param, IReadOnlyList<string> permissions);
    }
}

namespace Bridge.Kit.Ipc
{
    /// <summary>The base of a package's holder of method names.</summary>
    public class Methods
    {
        protected Methods() { }
    }

    /// <summary>A message meant for the user; the hub shows it as it is.</summary>
    public sealed class Plain(string message) : Exception(message);

    public static class Rpc
    {
        /// <summary>The options of the wire: web defaults (camelCase, case-insensitive reading).</summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    }

    /// <summary>Whether the user is busy in a game right now.</summary>
    public sealed class Presence { [JsonPropertyName("active")] public bool Active { get; set; } }
}

namespace Bridge.Kit.Services
{
    public sealed class AppsResult
    {
        [JsonPropertyName("ok")]    public bool Ok { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    /// <summary>
    /// The hub takes a program's icon from the Windows shell. This stand-in has no shell to ask, so every
    /// program gets the same blank picture, as a PNG data URL.
    /// </summary>
    public static class Icons
    {
        private const string Blank = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

        public static Task<string> Png(string path, int size) => Task.FromResult("data:image/png;base64," + Blank);
    }
}
