namespace NorriTo.Storage;

/// <summary>
/// Apaga arquivos antigos pela data da última modificação
/// </summary>
public static class RetentionCleaner
{
    /// <summary>
    /// 30 days by file modification time, so a month file that is still being appended to is kept.
    /// </summary>
    public static readonly TimeSpan DefaultRetention = TimeSpan.FromDays(30);

    public static int DeleteOlderThan(string directory, string pattern, DateTime cutoffUtc)
    {
        var count = 0;
        if (!Directory.Exists(directory)) return 0;
        foreach (var path in Directory.GetFiles(directory, pattern))
        {
            try
            {
                // Files written exactly at the cutoff are kept.
                if (File.GetLastWriteTimeUtc(path) >= cutoffUtc) continue;
                File.Delete(path);
                count++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return count;
    }
}
