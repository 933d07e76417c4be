/*
 * Parses Steam's KeyValues text into a tree of case-insensitive dictionaries, where each value is
 * either a string or a nested Vdf. Token and Block share one cursor, passed by ref. Block reads
 * tokens as key/value pairs and recurses whenever a value is an opening brace.
 */
using System.Text;

namespace Bridge.Games;

// Valve's KeyValues, as Steam writes libraryfolders and appmanifest:
// `"key" "value"` pairs and `{ }` blocks, keys quoted, whole nests
// possible.
internal sealed class Vdf : Dictionary<string, object>
{
    /// <summary>
    /// Private, so trees are only built by Parse or Read. When a key repeats, the indexer keeps the
    /// last value.
    /// </summary>
    private Vdf() : base(StringComparer.OrdinalIgnoreCase) { }

    public static Vdf Read(string path) => Parse(File.ReadAllText(path));

    public static Vdf Parse(string text)
    {
        int i = 0;
        var root = new Vdf();
        Block(text, ref i, root);
        return root;
    }

    private static void Block(string s, ref int i, Vdf into)
    {
        while (true)
        {
            var key = Token(s, ref i);
            // Stops at end of text or at a closing brace. At the root, a stray "}" ends the whole
            // parse early.
            if (key is null or "}") return;
            var value = Token(s, ref i);
            // A key with nothing after it is dropped.
            if (value is null) return;
            // For example, `"a" { "b" "1" }` gives root["a"] = Vdf holding b = "1".
            if (value == "{") { var child = new Vdf(); Block(s, ref i, child); into[key] = child; }
            else into[key] = value;
        }
    }

    private static string? Token(string s, ref int i)
    {
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // Skips // comments up to the newline.
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; continue; }
            if (c is '{' or '}') { i++; return c.ToString(); }
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"')
                {
                    // \n and \t become a newline and a tab. Any other escaped character is kept as
                    // itself, so \" and \\ become " and \.
                    if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', var o => o }); }
                    else sb.Append(s[i]);
                    i++;
                }
                i++; // closing quote
                return sb.ToString();
            }
            // An unquoted token runs until whitespace, a brace or a quote.
            int j = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('{' or '}' or '"')) i++;
            return s[j..i];
        }
        return null;
    }

    // A nested block by its path, case-insensitive as VDF keys are.
    public Vdf? Child(params string[] path)
    {
        Vdf? cur = this;
        // A missing step or a string value at any step yields null.
        foreach (var p in path) cur = cur is not null && cur.TryGetValue(p, out var v) ? v as Vdf : null;
        return cur;
    }

    public string? Str(string key) => TryGetValue(key, out var v) ? v as string : null;
    /// <summary>
    /// Returns 0 when the key is missing, is a block, or does not parse as a number.
    /// </summary>
    public long Num(string key) => long.TryParse(Str(key), out var n) ? n : 0;
}
