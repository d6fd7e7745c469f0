namespace NorriTo.Portal;

/// <summary>One asset to pull in: where it is, the key the reply comes back under, its group,
/// and the browser's own label for what kind of resource it is.</summary>
public sealed record PreloadItem(Uri? Address, string Key, PreloadGroup Group, string? ResourceType = null);

/// <summary>
/// The rules for the preload walk: when one can start and how long it may go on.
/// </summary>
public static class PreloadRules
{
    /// <summary>How long preloaded assets stay fresh.</summary>
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(6);

    /// <summary>The longest a walk may run.</summary>
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(60);

    /// <summary>How long before the reference instant the walk has to end.</summary>
    public static readonly TimeSpan EndBeforeTarget = TimeSpan.FromSeconds(50);

    /// <summary>The least time there has to be before the reference instant for a walk to start.</summary>
    public static readonly TimeSpan MinimumLead = TimeSpan.FromMinutes(2);

    /// <summary>How far into the hour a walk may start at the earliest.</summary>
    public static readonly TimeSpan QuietAfterHour = TimeSpan.FromMinutes(5);

    /// <summary>The run's reference instant: the clock target if it lies ahead,
    /// the next whole hour if it does not.</summary>
    public static DateTime Reference(DateTime now, DateTime? clockTarget)
    {
        return clockTarget is { } target && target > now
            ? target
            : ServicesClockTarget.NextWholeHour(now);
    }

    public static bool ShouldOpen(DateTime now, DateTime? clockTarget)
    {
        var hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
        return Reference(now, clockTarget) - now > MinimumLead && now - hourStart >= QuietAfterHour;
    }

    /// <summary>The time left until the walk has to end, capped at <see cref="MaximumDuration"/>.</summary>
    public static TimeSpan Duration(DateTime now, DateTime? clockTarget)
    {
        var remaining = Reference(now, clockTarget) - now - EndBeforeTarget;
        return remaining < MaximumDuration ? remaining : MaximumDuration;
    }
}

/// <summary>
/// One walk and how far through it the replies have got.
/// </summary>
public sealed class PreloadRun(IReadOnlyList<PreloadItem> items, DateTime deadlineUtc)
{
    /// <summary>The least spacing between two requests.</summary>
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(1);

    /// <summary>How long a request may go unanswered before it is counted as finished.</summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(20);

    public int Total => items.Count;
    public int Finished { get; private set; }
    public int Stored { get; private set; }
    public bool IsOver { get; private set; } = items.Count == 0;

    /// <summary>The group of the item most recently sent.</summary>
    public PreloadGroup Group => items.Count == 0 ? PreloadGroup.Form : items[Math.Clamp(next - 1, 0, items.Count - 1)].Group;

    public PreloadOutcome Outcome => Stored == 0 ? PreloadOutcome.Nothing : Stored < Total ? PreloadOutcome.Partial : PreloadOutcome.Complete;

    int next;
    PreloadItem? inFlight;
    DateTime sentUtc = DateTime.MinValue;

    /// <summary>
    /// The next address to request, at most one per <see cref="MinimumInterval"/>, or null while
    /// one is still answering or the walk is over.
    /// </summary>
    public PreloadItem? Next(DateTime nowUtc)
    {
        if (IsOver)
        {
            return null;
        }
        if (nowUtc >= deadlineUtc)
        {
            Stop();
            return null;
        }
        if (inFlight is not null)
        {
            if (nowUtc - sentUtc < ReplyTimeout)
            {
                return null;
            }
            // An unanswered request past the timeout counts as finished.
            Finish();
        }
        if (IsOver || nowUtc - sentUtc < MinimumInterval)
        {
            return null;
        }

        inFlight = items[next++];
        sentUtc = nowUtc;
        return inFlight;
    }

    public bool IsFetching(string key) => !IsOver && inFlight?.Key == key;

    /// <summary>Records the reply to the request in flight; a refusal ends the walk.</summary>
    public void Replied(string key, bool stored, bool refused)
    {
        if (!IsFetching(key))
        {
            // A reply to anything but the request in flight is ignored.
            return;
        }

        if (stored)
        {
            Stored++;
        }

        Finish();
        if (refused)
        {
            Stop();
        }
    }

    public void Stop()
    {
        inFlight = null;
        IsOver = true;
    }

    void Finish()
    {
        inFlight = null;
        Finished++;
        if (next >= items.Count)
        {
            IsOver = true;
        }
    }
}
