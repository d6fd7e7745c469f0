namespace NorriTo.Portal;

using System.Text.Json;

/// Script documents are JSON-encoded strings that usually contain an object.
/// String=>object=>string forms can also occur. Unwrap targets only bounded
/// quoted wrappers; valid plain/non-string JSON is left unchanged.
public static class ScriptJson
{
    public static string Unwrap(string raw)
    {
        // Unwraps at most three string layers; a result that is not a quoted string, is blank, or
        // fails to parse stops the loop and keeps the last good value.
        for (var depth = 0; depth < 3 && raw.StartsWith('"'); depth++)
        {
            try
            {
                var inner = JsonSerializer.Deserialize<string>(raw);
                if (string.IsNullOrWhiteSpace(inner)) break;
                raw = inner;
            }
            catch (JsonException) { break; }
        }
        return raw;
    }
}
