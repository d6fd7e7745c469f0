using NorriTo.Storage;

namespace NorriTo.Telemetry;

/// <summary>The append-only local journal of incidents: monthly files in the application's Telemetry directory.</summary>
public sealed class IncidentJournal
{
    public static readonly TimeSpan Retention = RetentionCleaner.DefaultRetention;

    private readonly string directory;
    private readonly MonthlyJsonl file;

    public IncidentJournal(string directory)
    {
        this.directory = directory;
        // The file is chosen by the incident's own timestamp, so an incident lands in the month it
        // started.
        file = new MonthlyJsonl(directory, IncidentFormat.MonthFileName);
    }

    /// <summary>Appends an incident: failures never break the flow (documented fail-silent).</summary>
    public void Append(Incident incident) => file.Append(incident.T, IncidentFormat.ToJsonLine(incident));

    /// <summary>Reads all incidents in file order; malformed or schema-drifted lines are skipped.</summary>
    public List<Incident> ReadAll()
    {
        var list = new List<Incident>();
        if (!Directory.Exists(directory))
        {
            return list;
        }

        // Ordinal sorting of "yyyy-MM.jsonl" names is chronological, so the result comes out
        // oldest month first.
        foreach (var path in Directory.GetFiles(directory, "*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
        {
            foreach (var line in File.ReadLines(path))
            {
                var incident = IncidentFormat.FromJsonLine(line);
                if (incident is not null)
                {
                    list.Add(incident);
                }
            }
        }

        return list;
    }

    /// <summary>Manual retention (see <see cref="RetentionCleaner"/>): whole files only.</summary>
    public int Cleanup(DateTime utcNow) => RetentionCleaner.DeleteOlderThan(directory, "*.jsonl", utcNow - Retention);
}
