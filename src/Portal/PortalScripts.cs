using System.Collections.Concurrent;

namespace NorriTo.Portal;

/// <summary>
/// Loads the JavaScript that runs inside the portal page. The scripts are embedded in the
/// assembly as resources under `Scripts/`.
/// </summary>
internal static class PortalScripts
{
    public const string ResourcePrefix = "NorriTo.Portal.Scripts.";

    public static string ReadBookingPage => Get("read-booking-page.js");
    public static string ReadCalendarPage => Get("read-calendar-page.js");
    public static string ReadLoginPage => Get("read-login-page.js");
    public static string MonitorSnapshot => Get("monitor-snapshot.js");
    public static string ChallengeScreenCheck => Get("challenge-screen-check.js");
    public static string ReadSlowResources => Get("read-slow-resources.js");
    public static string ServicesListUnlock => Get("services-list-unlock.js");
    public static string InstallFormCapture => Get("install-form-capture.js");
    public static string FormPrivacyCheck => Get("form-privacy-check.js");
    public static string HeaderHide => Get("header-hide.js");
    public static string HeaderShow => Get("header-show.js");
    public static string LoginFill => Get("login-fill.js");
    public static string LoginSubmit => Get("login-submit.js");
    public static string HomeLoginClick => Get("home-login-click.js");
    public static string FormFillPass => Get("form-fill-pass.js");
    public static string ListPreload => Get("list-preload.js");
    public static string AssetPreload => Get("asset-preload.js");
    public static string FormFileFill => Get("form-file-fill.js");
    public static string ScrollToAdvance => Get("scroll-to-advance.js");
    public static string OtpFill => Get("otp-fill.js");
    public static string OtpRequest => Get("otp-request.js");
    public static string CalendarAvailability => Get("calendar-availability.js");
    public static string TimeSlots => Get("time-slots.js");
    public static string CalendarClickYear => Get("calendar-click-year.js");
    public static string CalendarClickMonth => Get("calendar-click-month.js");
    public static string CalendarSelectDate => Get("calendar-select-date.js");
    public static string CalendarRemoveStraySelection => Get("calendar-remove-stray-selection.js");
    public static string BookingSubmit => Get("booking-submit.js");
    public static string BookingSubmitBatch => Get("booking-submit-batch.js");
    public static string MonitorFetch => Get("monitor-fetch.js");

    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    public static string Get(string fileName)
    {
        return Cache.GetOrAdd(fileName, static name =>
        {
            using var stream = typeof(PortalScripts).Assembly.GetManifestResourceStream(ResourcePrefix + name)
                ?? throw new InvalidOperationException($"Script do portal ausente: {name}");
            using var reader = new StreamReader(stream);

            // The browser only cares about the text; normalise the line ending so CRLF never
            // leaks into the evaluated script on Windows.
            var text = reader.ReadToEnd().Replace("\r\n", "\n");
            return text.EndsWith('\n') ? text[..^1] : text;
        });
    }
}
