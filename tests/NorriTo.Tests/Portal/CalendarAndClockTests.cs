using NorriTo.Portal;

namespace NorriTo.Tests.Portal;

public class CalendarAndClockTests
{
    /// <summary>
    /// Each slot spans 15 minutes and puts the same count in both place fields; minute + 15 stays
    /// valid for the starts used here (at most 9:30 + 15).
    /// </summary>
    private static CalendarTimeSlot Slot(long id, int hour, int minute, int free) =>
        new(id, new ClockTime(hour, minute), new ClockTime(hour, minute + 15), free, free);

    [Fact]
    public void PortalDatesAreNormalizedAndTheBestSlotsRanked()
    {
        Assert.Equal("2024-03-05", CalendarRules.NormalizePortalDate("5.3.2024 10:00"));

        // Slot 0 has the most free places but is left out, so id 0 is not ranked. Slot 2 leads
        // with 5 places, and of the two slots with 2, slot 3 at 11:00 beats slot 1 at 9:00.
        var ranked = CalendarRules.RankSlots([Slot(1, 9, 0, 2), Slot(2, 10, 0, 5), Slot(3, 11, 0, 2), Slot(0, 12, 0, 9)]);
        Assert.Equal([2L, 3L], ranked.Select(s => s.IdCalendarioServizioGiornaliero));
    }

    /// <summary>
    /// A form that matches no known layout, such as "2024/3", comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("2024-03-05T00:00:00", "2024-03-05")]
    [InlineData("05/03/2024", "2024-03-05")]
    [InlineData("2024/3", "2024/3")]
    public void NormalizePortalDateForms(string raw, string expected) => Assert.Equal(expected, CalendarRules.NormalizePortalDate(raw));

    [Fact]
    public void RankSlotsSkipsFullAndBrokenSlots()
    {
        Assert.Empty(CalendarRules.RankSlots(null));
        Assert.Empty(CalendarRules.RankSlots([Slot(1, 9, 0, 0), new CalendarTimeSlot(2, null!, new ClockTime(9, 0), 3, 3)]));
        // Equal free places: the later start comes first.
        Assert.Equal([4L, 3L], CalendarRules.RankSlots([Slot(3, 9, 15, 1), Slot(4, 9, 30, 1)]).Select(s => s.IdCalendarioServizioGiornaliero));
    }

    [Fact]
    public void TheServicesClockTargetIsAlwaysAhead()
    {
        var now = new DateTime(2026, 12, 13, 14, 37, 12);

        Assert.True(ServicesClockTarget.TryParse(" 15:00 ", now, out var later));
        Assert.Equal(new DateTime(2026, 12, 13, 15, 0, 0), later);
        Assert.True(ServicesClockTarget.TryParse("9:05:30", now, out var tomorrow));
        Assert.Equal(new DateTime(2026, 12, 14, 9, 5, 30), tomorrow);
        // A time equal to now rolls to the next day, so the target is strictly after now.
        Assert.True(ServicesClockTarget.TryParse("14:37:12", now, out var same));
        Assert.Equal(now.AddDays(1), same);
        // Refused forms: hour 24, a one-digit minute, minute 60, a sign, non-ASCII digits, four
        // parts and a three-digit hour.
        foreach (var bad in new[] { null, "", "24:00", "9:5", "09:60", "+9:05", "٩:05", "1:02:03:04", "123:00" })
            Assert.False(ServicesClockTarget.TryParse(bad, now, out _), bad);
        // From 23:59 the next whole hour crosses into the next day.
        Assert.Equal(new DateTime(2026, 12, 14, 0, 0, 0), ServicesClockTarget.NextWholeHour(new DateTime(2026, 12, 13, 23, 59, 0)));
    }
}
