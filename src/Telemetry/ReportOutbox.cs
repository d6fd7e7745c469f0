/*
 * Keeps up to three pending report envelopes as JSON files, one per client id, for resending
 * later. Save checks the id, writes the file atomically, then prunes all but the newest three by
 * last write time. List returns the remaining envelopes newest first and deletes expired or
 * unreadable files. Failed deletes are ignored, so pruning is best effort.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using NorriTo.Storage;

namespace NorriTo.Telemetry;

/// <summary>Reportes pendientes de reenvío. Como mucho 3: se conservan los más
/// recientes según la fecha del fichero. Caducan a los 7 días.</summary>
public sealed class ReportOutbox
{
    public const int MaxPending = 3;
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
    /// <summary>
    /// Exactly 32 lowercase hex characters, so an id that passes can hold no path separators or
    /// dots.
    /// </summary>
    private static readonly Regex ClientIdPattern = new(@"^[0-9a-f]{32}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly string directory;

    public ReportOutbox(string directory)
    {
        this.directory = directory;
    }

    private string PathFor(string clientId) => System.IO.Path.Combine(directory, clientId + ".json");

    public void Save(ReportEnvelope envelope)
    {
        if (!ClientIdPattern.IsMatch(envelope.ClientId)) throw new ArgumentException("clientId inválido", nameof(envelope));
        AtomicFile.WriteAllText(PathFor(envelope.ClientId), JsonSerializer.Serialize(envelope));
        // Pruning runs after the write, so the new file counts: with four files present, Skip(3)
        // leaves only the oldest to delete.
        foreach (var extra in PendingFiles().OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxPending))
            TryDelete(extra.FullName);
    }

    /// <summary>Lectura para el reenvío al arrancar. Los caducados y los ficheros
    /// que no se entienden se borran.</summary>
    public List<ReportEnvelope> List(DateTime? utcNow = null)
    {
        var list = new List<ReportEnvelope>();
        var now = utcNow ?? DateTime.UtcNow;
        foreach (var file in PendingFiles().OrderByDescending(f => f.LastWriteTimeUtc))
        {
            // Age comes from the file's last write time, not from the envelope; a file exactly
            // seven days old is kept.
            if (now - file.LastWriteTimeUtc > MaxAge)
            {
                TryDelete(file.FullName);
                continue;
            }
            try
            {
                var envelope = JsonSerializer.Deserialize<ReportEnvelope>(File.ReadAllText(file.FullName));
                // A file that parses but lacks a valid client id is deleted rather than returned.
                if (envelope is not null && ClientIdPattern.IsMatch(envelope.ClientId)) list.Add(envelope);
                else TryDelete(file.FullName);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                TryDelete(file.FullName); // fichero ilegible: no acumular
            }
        }
        return list;
    }

    public void Remove(string clientId)
    {
        if (ClientIdPattern.IsMatch(clientId)) TryDelete(PathFor(clientId));
    }

    private IEnumerable<FileInfo> PendingFiles()
    {
        // A missing directory yields no files instead of throwing, so List and pruning work before
        // any save.
        if (!Directory.Exists(directory)) return Array.Empty<FileInfo>();
        return new DirectoryInfo(directory).GetFiles("*.json");
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
