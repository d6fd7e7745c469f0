/*
 * Records carry the calendar, time-slot, booking and OTP results, and CalendarRules turns portal
 * date strings into year-month-day form and picks the best time slots.
 */
namespace NorriTo.Portal;

public sealed record CalendarAvailabilityResult(string State, string Month, string ServiceId, List<CalendarAvailabilityDay> Days);

public sealed record CalendarAvailabilityDay(string DateLibere, int SlotLiberi, int SlotRimanenti);

public sealed record TimeSlotsResult(string State, List<CalendarTimeSlot> Slots);

public sealed record CalendarTimeSlot(
    long IdCalendarioServizioGiornaliero,
    ClockTime OrarioInizioFascia,
    ClockTime OrarioFineFascia,
    int SlotLiberi,
    int SlotRimanenti)
{
    /// <summary>
    /// Each part is padded to two digits, so a 9:05 to 10:00 slot reads "09:05 - 10:00".
    /// </summary>
    public string HourRange => $"{OrarioInizioFascia.Hours:00}:{OrarioInizioFascia.Minutes:00} - {OrarioFineFascia.Hours:00}:{OrarioFineFascia.Minutes:00}";
}

public sealed record ClockTime(int Hours, int Minutes);

public sealed record BookingSubmissionResult(string State, string Url, string ErrorMessage, string? CalendarDayId = null);

public sealed record OtpRequestResult(string State, int StatusCode, string ResponseText);

public static class CalendarRules
{
    public static string NormalizePortalDate(string value)
    {
        // Keeps only the text before the first space, dropping any time part; empty or all-space
        // input has no first entry and throws.
        var dateOnly = value.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].Replace('.', '/');
        // Text already shaped yyyy-MM-dd is cut to those ten characters.
        if (dateOnly.Length >= 10 && dateOnly[4] == '-' && dateOnly[7] == '-')
        {
            return dateOnly[..10];
        }

        var parts = dateOnly.Split('/');
        // Day/month/year is reordered and padded, so "5/3/yyyy" becomes "yyyy-03-05"; any other
        // part count returns unchanged.
        return parts.Length == 3 ? $"{parts[2]}-{parts[1].PadLeft(2, '0')}-{parts[0].PadLeft(2, '0')}" : dateOnly;
    }

    public static List<CalendarTimeSlot> RankSlots(IEnumerable<CalendarTimeSlot>? slots)
    {
        // Null gives an empty list; slots are ranked by most free places, then latest start time,
        // and at most two are kept.
        return (slots ?? Array.Empty<CalendarTimeSlot>())
            .Where(slot =>
                slot.OrarioInizioFascia is not null &&
                slot.OrarioFineFascia is not null &&
                slot.SlotRimanenti >= 0 &&
                slot.SlotLiberi > 0 &&
                slot.IdCalendarioServizioGiornaliero > 0)
            .OrderByDescending(slot => slot.SlotLiberi)
            .ThenByDescending(slot => slot.OrarioInizioFascia.Hours)
            .ThenByDescending(slot => slot.OrarioInizioFascia.Minutes)
            .Take(2)
            .ToList();
    }
}
