/*
 * Turns raw booking-page snapshots and portal calendar data into compact JSON samples of three
 * kinds: "profile", "days" and "hours". Each sample starts with the kind, a UTC stamp rounded down
 * to the minute and the service digits. The consulate name is added only when it survives
 * cleaning. Every free text goes through CleanText, which collapses whitespace, caps the length
 * and drops anything LooksPersonal flags. Input that breaks a hard limit, such as too many fields,
 * days or slots, or a bad service id or date, yields null rather than a partial sample.
 * ContentHash compares samples while ignoring the time stamp.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorriTo.Portal;

namespace NorriTo.Telemetry
{
    /// <summary>
    /// Builds the v2 passive booking samples. Everything uploaded here is the instrumented site's own
    /// structure: form fields, option values/labels, calendar days with remaining slots, time slots. Never a filled
    /// value, name, document number, email, phone, cookie or address.
    /// </summary>
    public static class BookingTelemetrySanitizer
    {
        public const int SchemaVersion = 2;

        /// <summary>
        /// Above MaxFields, MaxDays or MaxSlots the whole sample is dropped; above MaxOptions only
        /// the option list is replaced by a hash.
        /// </summary>
        public const int MaxFields = 150, MaxOptions = 100, MaxDays = 62, MaxSlots = 96;

        /// <summary>
        /// Upper clamp for remaining-slot counts; the lower clamp is -1.
        /// </summary>
        private const int MaxCount = 100000;
        /// <summary>
        /// A digit run this long, with separators allowed as in DigitRun, marks text as personal.
        /// </summary>
        private const int DigitRunLimit = 6;

        // A profile with more than MaxFields fields is not uploaded at all.
        public static JsonObject? ProfileItem(JsonElement snapshot, string? consulateName, DateTime utcNow)
        {
            if (snapshot.ValueKind != JsonValueKind.Object) return null;
            // The service id must be 1 to 8 ASCII digits; a missing or non-string value drops the
            // snapshot too.
            var service = ServiceDigits(ReadString(snapshot, "serviceId"));
            if (service is null) return null;
            if (!snapshot.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Array)
                return null;
            // Checked before filtering, so 151 raw fields fail even if most of them would be
            // discarded.
            if (fields.GetArrayLength() > MaxFields) return null;

            var kept = new JsonArray();
            foreach (var raw in fields.EnumerateArray())
            {
                var field = FieldItem(raw);
                if (field is not null) kept.Add(field);
            }
            // A profile whose fields were all rejected is not sent.
            if (kept.Count == 0) return null;

            var item = new JsonObject { ["k"] = "profile", ["t"] = Minute(utcNow), ["svc"] = service };
            var consulate = CleanText(VacancyEventFormat.NormalizeConsulate(consulateName), 160);
            if (consulate is not null) item["cons"] = consulate;
            item["fields"] = kept;
            return item;
        }

        private static JsonObject? FieldItem(JsonElement raw)
        {
            if (raw.ValueKind != JsonValueKind.Object) return null;
            var key = ReadString(raw, "key");
            var tag = ReadString(raw, "tag");
            var type = ReadString(raw, "type");
            // Keys must be 1–80 characters from letters, digits and _.-[]: and must not contain
            // any SkipKey word in any case, so "user_password" or "cf-turnstile-response" is
            // rejected.
            if (key is null || !KeyPattern.IsMatch(key) || SkipKey.IsMatch(key)) return null;
            // Tag and type are compared case-sensitively, so "INPUT" or "Text" is rejected.
            if (tag is null || !Tags.Contains(tag) || type is null || !Types.Contains(type)) return null;

            // Only a JSON true sets a flag; a missing flag, the string "true" or the number 1 all
            // become false.
            var field = new JsonObject
            {
                ["key"] = key,
                ["tag"] = tag,
                ["type"] = type,
                ["req"] = ReadBool(raw, "required"),
                ["dis"] = ReadBool(raw, "disabled"),
                ["vis"] = ReadBool(raw, "visible"),
            };

            var label = CleanText(ReadString(raw, "label"), 200);
            if (label is not null) field["label"] = label;

            // maxLength must be an integer from 1 to 1,000,000; a fractional value fails
            // TryGetInt32 and is left out.
            if (raw.TryGetProperty("maxLength", out var max) && max.ValueKind == JsonValueKind.Number
                && max.TryGetInt32(out var length) && length >= 1 && length <= 1_000_000)
                field["max"] = length;

            var pattern = CleanText(ReadString(raw, "pattern"), 200);
            if (pattern is not null) field["pat"] = pattern;

            var accept = CleanText(ReadString(raw, "accept"), 120);
            if (accept is not null) field["acc"] = accept;

            if (ReadBool(raw, "multiple")) field["mul"] = true;

            var placeholder = CleanText(ReadString(raw, "placeholder"), 120);
            if (placeholder is not null) field["ph"] = placeholder;

            // Options that are not a JSON array are ignored, and no optN is written.
            if (raw.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                AddOptions(field, key, options);

            return field;
        }

        // The option count always goes out. Lists above MaxOptions send a hash of values + labels instead of the
        // list. A shorter list is kept only when no value or label looks personal and the key is not sensitive;
        // otherwise only the count stays.
        private static void AddOptions(JsonObject field, string key, JsonElement options)
        {
            var count = options.GetArrayLength();
            field["optN"] = count;

            if (count > MaxOptions)
            {
                field["optH"] = OptionsHash(options);
                return;
            }

            if (SensitiveOptionsKey.IsMatch(key)) return;

            var list = new JsonArray();
            foreach (var opt in options.EnumerateArray())
            {
                // A missing or non-string v or t reads as empty, and an empty value passes
                // OptionValuePattern.
                var value = ReadString(opt, "v") ?? string.Empty;
                var raw = ReadString(opt, "t") ?? string.Empty;
                // A blank label becomes "" instead of being rejected by CleanText.
                var text = raw.Trim().Length == 0 ? string.Empty : CleanText(raw, 120);
                // One bad option drops the whole list, not just that entry: a value outside 0–60
                // safe characters, a value LooksPersonal flags, or a label CleanText rejects. Only
                // optN is left.
                if (!OptionValuePattern.IsMatch(value) || LooksPersonal(value) || text is null) return;
                list.Add(new JsonArray(value, text));
            }
            field["opts"] = list;
        }

        private static string OptionsHash(JsonElement options)
        {
            // Order matters, so the same options in another order give another hash. A missing v
            // or t appends nothing, so a missing value and an empty one hash alike.
            var builder = new StringBuilder();
            foreach (var option in options.EnumerateArray())
                builder.Append(ReadString(option, "v")).Append('|').Append(ReadString(option, "t")).Append('\n');
            // Keeps the first 16 hex characters, which are 64 bits of the SHA-256.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())))
                .ToLowerInvariant()[..16];
        }

        // Every cleaned text goes through a personal-data screen.
        public static string? CleanText(string? raw, int max)
        {
            if (raw is null) return null;
            // Control characters become spaces first, then every whitespace run collapses to one
            // space.
            var cleaned = Spaces.Replace(ControlChars.Replace(raw, " "), " ").Trim();
            // Text over four times the cap is dropped, not cut. With max 200, a 900-character text
            // returns null, while a 500-character text is cut to 200.
            if (cleaned.Length == 0 || cleaned.Length > max * 4) return null;
            if (cleaned.Length > max) cleaned = cleaned[..max];
            // The personal-data screen runs on the shortened text.
            return LooksPersonal(cleaned) ? null : cleaned;
        }

        /// <summary>
        /// Any one hit rejects the text: an '@'; a secret word anywhere, in any case; 24 or more
        /// hex characters in a row; "://" followed by a '?' before any whitespace; the letter/digit
        /// shape of FiscalCode; or a digit run of DigitRunLimit.
        /// </summary>
        public static bool LooksPersonal(string text) =>
            text.Contains('@')
            || SecretWord.IsMatch(text)
            || LongHex.IsMatch(text)
            || UrlWithQuery.IsMatch(text)
            || FiscalCode.IsMatch(text)
            || DigitRun(text) >= DigitRunLimit;

        /// <summary>
        /// Finds the longest digit run, where space, '-', '.' and '/' neither break the run nor
        /// count. "12 34-56" gives 6, "12a3456" gives 4, and "2024-05-01" gives 8.
        /// </summary>
        public static int DigitRun(string text)
        {
            int run = 0, current = 0;
            foreach (var c in text)
            {
                if (c is >= '0' and <= '9') { current++; if (current > run) run = current; continue; }
                if (c is not (' ' or '-' or '.' or '/')) current = 0;
            }
            return run;
        }

        /// <summary>
        /// Converts to UTC first, treating an Unspecified kind as local time, then drops the
        /// seconds, so 10:42:37.5Z becomes "…T10:42:00Z".
        /// </summary>
        public static string Minute(DateTime utc)
        {
            var u = utc.ToUniversalTime();
            return new DateTime(u.Year, u.Month, u.Day, u.Hour, u.Minute, 0, DateTimeKind.Utc)
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each entry is [date, remaining slots clamped to -1..100000], and ref holds the "yyyy-MM"
        /// month.
        /// </summary>
        public static JsonObject? DaysItem(string serviceId, string? consulateName, string monthRef,
            IEnumerable<CalendarAvailabilityDay> days, DateTime utcNow)
        {
            var service = ServiceDigits(serviceId);
            if (service is null || !Regex.IsMatch(monthRef, @"^\d{4}-\d{2}$") || days is null) return null;
            var list = new JsonArray();
            foreach (var day in days)
            {
                // Blank dates, and dates that don't normalize to yyyy-MM-dd, are skipped and don't
                // count toward MaxDays.
                if (string.IsNullOrWhiteSpace(day.DateLibere)) continue;
                var normalized = CalendarRules.NormalizePortalDate(day.DateLibere);
                if (!DatePattern.IsMatch(normalized)) continue;
                // A 63rd valid day drops the whole sample rather than truncating it.
                if (list.Count >= MaxDays) return null;
                list.Add(new JsonArray(normalized, Math.Clamp(day.SlotRimanenti, -1, MaxCount)));
            }
            // Unlike ProfileItem, an empty list still produces a sample.
            var item = Base("days", service, consulateName, utcNow);
            item["ref"] = monthRef;
            item["days"] = list;
            return item;
        }

        /// <summary>
        /// Each slot becomes [start "HH:mm", end "HH:mm", remaining clamped to -1..100000, daily
        /// calendar id] for one yyyy-MM-dd day.
        /// </summary>
        public static JsonObject? HoursItem(string serviceId, string? consulateName, string day,
            IEnumerable<CalendarTimeSlot> slots, DateTime utcNow)
        {
            var service = ServiceDigits(serviceId);
            if (service is null || !DatePattern.IsMatch(day) || slots is null) return null;
            var list = new JsonArray();
            foreach (var slot in slots)
            {
                var start = slot.OrarioInizioFascia;
                var end = slot.OrarioFineFascia;
                // Slots with a missing or out-of-range time, or an id of zero or below, are
                // skipped silently.
                if (start is null || end is null || !ValidClock(start) || !ValidClock(end)
                    || slot.IdCalendarioServizioGiornaliero <= 0) continue;
                // The 97th valid slot drops the whole sample.
                if (list.Count >= MaxSlots) return null;
                list.Add(new JsonArray(Clock(start), Clock(end), Math.Clamp(slot.SlotRimanenti, -1, MaxCount),
                    slot.IdCalendarioServizioGiornaliero));
            }
            var item = Base("hours", service, consulateName, utcNow);
            item["day"] = day;
            item["slots"] = list;
            return item;
        }

        /// <summary>
        /// Shared header for days and hours. ProfileItem builds the same keys inline, so both must
        /// stay in step.
        /// </summary>
        private static JsonObject Base(string kind, string service, string? consulateName, DateTime utcNow)
        {
            var item = new JsonObject { ["k"] = kind, ["t"] = Minute(utcNow), ["svc"] = service };
            var consulate = CleanText(VacancyEventFormat.NormalizeConsulate(consulateName), 160);
            if (consulate is not null) item["cons"] = consulate;
            return item;
        }

        private static bool ValidClock(ClockTime t) =>
            t.Hours is >= 0 and <= 23 && t.Minutes is >= 0 and <= 59;

        /// <summary>
        /// Zero-pads both parts, so 9 hours 5 minutes gives "09:05".
        /// </summary>
        private static string Clock(ClockTime t) => $"{t.Hours:00}:{t.Minutes:00}";

        // The `t` stamp is left out, so identical data at another time hashes the same.
        public static string ContentHash(JsonObject item)
        {
            // The item is deep-cloned so that removing t leaves the caller's item intact.
            var copy = (JsonObject)item.DeepClone();
            copy.Remove("t");
            // Returns the full 64-character hex. JsonObject keeps insertion order, so the same
            // data added in another key order hashes differently.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(copy.ToJsonString())))
                .ToLowerInvariant();
        }

        /// <summary>
        /// Returns the input unchanged, leading zeros included. Null, empty, longer than 8
        /// characters or any non-ASCII digit gives null.
        /// </summary>
        public static string? ServiceDigits(string? raw) =>
            string.IsNullOrEmpty(raw) || raw.Length > 8 || raw.Any(c => !char.IsAsciiDigit(c)) ? null : raw;

        /// <summary>
        /// Matched as a substring anywhere in the key, ignoring case.
        /// </summary>
        private static readonly Regex SkipKey = new(
            "password|captcha|turnstile|token|verification|otp|cf-chl", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex KeyPattern = new(@"^[A-Za-z0-9_.\-\[\]:]{1,80}$", RegexOptions.Compiled);
        private static readonly Regex OptionValuePattern = new(@"^[A-Za-z0-9_.\-/ ]{0,60}$", RegexOptions.Compiled);
        /// <summary>
        /// Substring match on the field key; a hit keeps only the option count. For example,
        /// "nationality_name" matches "name".
        /// </summary>
        private static readonly Regex SensitiveOptionsKey = new(
            "nome|cognome|name|surname|cpf|passapor|passport|document|email|telefon|phone|nascita|birth|famil|"
                + "person|accompagn|dependent|titolare|holder|address|indirizzo|codice",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex SecretWord = new(
            "cookie|token|password|passwd|senha|authorization|bearer|otp", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex LongHex = new("[0-9a-f]{24,}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex UrlWithQuery = new(@":\/\/\S*\?", RegexOptions.Compiled);
        private static readonly Regex FiscalCode = new(
            @"[A-Z]{6}\d{2}[A-Z]\d{2}[A-Z]\d{3}[A-Z]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ControlChars = new(@"[\u0000-\u001f\u007f]", RegexOptions.Compiled);
        private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
        private static readonly Regex DatePattern = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);
        private static readonly HashSet<string> Tags = new(StringComparer.Ordinal) { "input", "select", "textarea" };
        private static readonly HashSet<string> Types = new(StringComparer.Ordinal)
        {
            "text", "hidden", "checkbox", "radio", "select-one", "select-multiple", "textarea", "file", "email",
            "tel", "number", "date", "datetime-local", "time", "url", "search", "month", "week", "range", "color",
            "submit", "button", "reset", "image",
        };

        /// <summary>
        /// Null unless the element is an object and the property holds a JSON string; numbers are
        /// not converted.
        /// </summary>
        private static string? ReadString(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;

        private static bool ReadBool(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }
}
