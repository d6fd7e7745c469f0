using NorriTo.Storage;

namespace NorriTo.Telemetry;

/// <summary>
/// Appends vacancy events to the month file of their timestamp, one <see cref="VacancyEventFormat.ToJsonLine"/>
/// line each.
/// </summary>
/// <remarks>
/// A single instance, one lock: events can be recorded from more than one path at the same time.
/// </remarks>
public sealed class VacancyEventLog
{
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromSeconds(60);

    private readonly MonthlyJsonl file;
    private readonly Func<DateTime> utcNow;
    private readonly object sync = new();
    private readonly Dictionary<string, DateTime> lastWritten = new(StringComparer.Ordinal);

    /// <summary>Writes into <paramref name="directory"/>; <paramref name="utcNow"/> defaults to the system clock.</summary>
    public VacancyEventLog(string directory, Func<DateTime>? utcNow = null)
    {
        this.file = new MonthlyJsonl(directory, VacancyEventFormat.MonthFileName);
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>Appends the event; a click with the same service and outcome within <see cref="DuplicateWindow"/> of the last one is dropped and false returned.</summary>
    public bool Append(VacancyEvent value)
    {
        lock (this.sync)
        {
            var now = this.utcNow();
            // Only clicks are deduplicated; other sources are always written.
            if (value.Src == "click")
            {
                // Service and outcome make up the key; the consulate and the event time play no
                // part in it.
                var key = value.Svc + "|" + value.Out;
                // The window is measured with the injected clock, not the event stamp, so a test
                // clock can drive it.
                if (this.lastWritten.TryGetValue(key, out var when) && now - when < DuplicateWindow)
                {
                    return false;
                }

                // The stamp is refreshed only on a write, so steady clicks every 30 seconds go
                // through once a minute, not once ever.
                this.lastWritten[key] = now;
            }

            // The write stays inside the lock so that a check and its append cannot interleave
            // with another caller's.
            this.file.Append(value.T, VacancyEventFormat.ToJsonLine(value));
            return true;
        }
    }
}
