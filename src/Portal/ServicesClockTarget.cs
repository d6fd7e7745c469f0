/*
 * Parses a typed clock time of H:MM, HH:MM or HH:MM:SS into its next occurrence after now, and
 * gives the next whole hour as a default. A small policy decides when the clock warning is shown
 * and when its dismissal is saved.
 */
using System.Diagnostics.CodeAnalysis;

namespace NorriTo.Portal;

public static class ServicesClockTarget
{
    /// <summary>
    /// Drops the minutes and seconds, then adds an hour. Example: 14:05:30 becomes 15:00:00, and
    /// 23:10 rolls over to midnight of the next day.
    /// </summary>
    public static DateTime NextWholeHour(DateTime now)
        => new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(1);

    public static bool TryParse(string? text, DateTime now, out DateTime target)
    {
        target = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var parts = text.Trim().Split(':');
        // The hour may have one or two digits, while minutes and seconds must have exactly two, so
        // "9:05" parses but "9:5" does not.
        if (parts.Length is < 2 or > 3)
            return false;

        if (!TryPart(parts[0], 1, 2, 23, out var hour)
            || !TryPart(parts[1], 2, 2, 59, out var minute))
        {
            return false;
        }

        var second = 0;
        if (parts.Length == 3
            && !TryPart(parts[2], minLength: 2, maxLength: 2, max: 59, out second))
        {
            return false;
        }

        var candidate = new DateTime(now.Year, now.Month, now.Day, hour, minute, second);
        // The target must be strictly later than now. Example: at 10:00, "09:30" or "10:00" moves
        // to tomorrow.
        target = candidate > now ? candidate : candidate.AddDays(1);
        return true;
    }

    private static bool TryPart(
        string part,
        int minLength,
        int maxLength,
        int max,
        out int value)
    {
        value = 0;
        if (part.Length < minLength || part.Length > maxLength)
            return false;

        foreach (var character in part)
        {
            // Only ASCII digits pass, which rules out signs and spaces before int.Parse, and the
            // length limit keeps the values tiny.
            if (character is < '0' or > '9')
                return false;
        }

        value = int.Parse(part, System.Globalization.CultureInfo.InvariantCulture);
        return value <= max;
    }
}

internal static class ServicesClockWarningPolicy
{
    /// <summary>
    /// Shown only if the user has not saved a dismissal and has not been warned yet in this
    /// session.
    /// </summary>
    public static bool ShouldShow(bool dismissedPersisted, bool warnedThisSession)
        => !dismissedPersisted && !warnedThisSession;

    public static bool ShouldPersistDismissal(bool accepted, bool optOutChecked)
        => accepted && optOutChecked;
}
