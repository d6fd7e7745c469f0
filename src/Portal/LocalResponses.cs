namespace NorriTo.Portal;

/// <summary>Reads what the locally answered portal requests carry in their address.</summary>
public static class LocalResponses
{
    /// <summary>The unescaped value of the first query parameter of that name (case-insensitive), or null.</summary>
    public static string? QueryValue(Uri uri, string name)
    {
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
                return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
        }
        return null;
    }
}
