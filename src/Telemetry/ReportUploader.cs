using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorriTo.Storage;

namespace NorriTo.Telemetry;

/// <summary>Lo que va a enviarse.</summary>
public sealed record ReportEnvelope(
    string ClientId,
    string Category,
    string What,
    string Expected,
    string When,
    string App,
    string Os,
    string Lang,
    string Plan,
    string[] Sections,
    string Device,
    byte[] Zip,
    string Sha256,
    RefundRequestInfo? Refund = null);

public sealed record ReportSendResult(ReportSendOutcome Outcome, string Protocol, int Attempts, int? RetryAfterSeconds = null);

/// <summary>POST /reports al SAT: 60&nbsp;s por intento, hasta 3&nbsp;intentos y 30&nbsp;s
/// máximo de espera — incluido el `Retry-After` del 429. `4xx` rechazan; `429` y `5xx`
/// reintentan respetando el `Retry-After`.</summary>
public sealed class ReportUploader
{
    /// <summary>Tiempo máximo por intento: envía el ZIP y espera respuesta.</summary>
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Intentos totales (primer intento incluido): 3.</summary>
    public const int MaxAttempts = 3;

    /// <summary>Techo de espera entre intentos, también al respetar `Retry-After`:
    /// 30 s como mucho.</summary>
    public const int MaxWaitSeconds = 30;

    /// <summary>Formato del protocolo: `GMT-` + 4 + guion + 4, SIN las letras I, L y O
    /// ni las cifras 0 y 1.</summary>
    private static readonly Regex ProtocolPattern = new(@"^GMT-[A-HJKMNP-Z2-9]{4}-[A-HJKMNP-Z2-9]{4}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly HttpClient http;
    private readonly string endpoint;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    public ReportUploader(HttpClient http, string baseUrl,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.http = http;
        endpoint = baseUrl.TrimEnd('/') + "/reports";
        this.delay = delay ?? Task.Delay;
    }

    public async Task<ReportSendResult> SendAsync(ReportEnvelope envelope, CancellationToken ct = default)
    {
        var attempts = 0;
        int? retryAfter = null;
        long wait;
        do
        {
            // Checked before counting, so a cancellation here reports only the attempts already
            // made, possibly 0.
            if (ct.IsCancellationRequested) return new(ReportSendOutcome.Cancelled, "", attempts);
            attempts++;
            // Clear the previous attempt's hint so a network failure on this attempt cannot reuse
            // a stale Retry-After.
            retryAfter = null;
            try
            {
                // The linked source ends the attempt on either the caller's token or the 60 s
                // timeout. The catch below tells them apart by checking only the caller's token,
                // so a timeout is retried rather than reported as Cancelled.
                using var perAttempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                perAttempt.CancelAfter(AttemptTimeout);

                using var content = new StringContent(ToJson(envelope), Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(endpoint, content, perAttempt.Token);
                retryAfter = ParseRetryAfter(response);

                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(perAttempt.Token);
                    var protocol = ReadProtocol(body);
                    if (protocol is not null) return new(ReportSendOutcome.Ok, protocol, attempts);
                    // Goes to the generic catch below, so a 2xx reply without a valid protocol is
                    // retried like a network error.
                    throw new HttpRequestException("Respuesta sin protocolo.");
                }

                var code = (int)response.StatusCode;
                // Any 4xx except 429 is final and is not retried. 429 and 5xx fall through to the
                // wait.
                if (code >= 400 && code < 500 && code != 429)
                    return new(ReportSendOutcome.Rejected, "", attempts);
                // Without a hint the wait is 30·3^(attempts−1): 30 s after the first attempt and
                // 90 s after the second. The cap at the delay cuts both to 30 s.
                wait = retryAfter ?? (long)(Math.Pow(3, attempts - 1) * 30);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new(ReportSendOutcome.Cancelled, "", attempts);
            }
            catch
            {
                // red/timeout, o caja negra sin protocolo: reintentar
                wait = retryAfter ?? (long)(Math.Pow(3, attempts - 1) * 30);
            }

            // The check comes before the delay, so there is no wait after the third and last
            // attempt.
            if (attempts >= MaxAttempts) return new(ReportSendOutcome.Failed, "", attempts);

            // Espera antes de reintentar, como mucho `MaxWaitSeconds`. Vigilada
            // igualmente contra cancelación.
            try
            {
                // The wait is min(wait, 30) seconds, so a Retry-After of 120 still waits only 30
                // s.
                await delay(TimeSpan.FromSeconds(Math.Min(wait, MaxWaitSeconds)), ct);
            }
            catch (OperationCanceledException)
            {
                return new(ReportSendOutcome.Cancelled, "", attempts);
            }
        } while (true);
    }

    /// <summary>Segundos que indica el `Retry-After` (delta-seconds), redondeados hacia
    /// arriba; null si no viene.</summary>
    private static int? ParseRetryAfter(HttpResponseMessage response)
    {
        // Only the delta-seconds form is read. A date-form Retry-After has no Delta and yields
        // null.
        double? seconds = response.Headers.RetryAfter?.Delta?.TotalSeconds;
        // Rounded up so the wait is never shorter than the server asked: 1.2 s becomes 2.
        return seconds is null ? null : (int)Math.Ceiling(seconds.Value);
    }

    /// <summary>El protocolo solo cuenta como aceptado con formato válido; fuera de
    /// formato se descarta.</summary>
    private static string? ReadProtocol(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // `ok` must be the JSON literal true. A string "true" or the number 1 is treated as no
            // protocol.
            if (!doc.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            if (!doc.RootElement.TryGetProperty("protocol", out var p) || p.ValueKind != JsonValueKind.String) return null;
            var protocol = p.GetString();
            // A well-formed JSON reply with a malformed code still returns null, which the caller
            // retries.
            return protocol is not null && ProtocolPattern.IsMatch(protocol) ? protocol : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>JSON de envío. `refund` solo va con la categoría `refund`.</summary>
    public static string ToJson(ReportEnvelope e)
    {
        using var stream = new MemoryStream();
        using (var j = new Utf8JsonWriter(stream))
        {
            j.WriteStartObject();
            j.WriteNumber("v", 1);
            j.WriteString("clientId", e.ClientId);
            j.WriteString("category", e.Category);
            j.WriteString("what", e.What);
            j.WriteString("expected", e.Expected);
            j.WriteString("when", e.When);
            j.WriteString("app", e.App);
            j.WriteString("os", e.Os);
            j.WriteString("lang", e.Lang);
            j.WriteString("plan", e.Plan);
            j.WriteStartArray("sections");
            foreach (var s in e.Sections) j.WriteStringValue(s);
            j.WriteEndArray();
            // Consent is always sent as true; the envelope has no field for it.
            j.WriteBoolean("consent", true);
            // The device key is left out entirely when null or empty, not sent as an empty string.
            if (!string.IsNullOrEmpty(e.Device)) j.WriteString("device", e.Device);
            j.WriteString("sha256", e.Sha256);
            j.WriteString("zip", Convert.ToBase64String(e.Zip));
            // An ordinal, case-sensitive match: "Refund" sends no refund object even when Refund
            // is set.
            if (e.Category == ReportCategories.Refund && e.Refund is { } refund)
                WriteRefund(j, refund);
            j.WriteEndObject();
        }
        // The writer is disposed before this line, which flushes its buffer into the stream so
        // ToArray sees the whole document.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary><c>refund</c>: email + métricas de uso que ya tiene el cliente.
    /// <c>bookings</c> siempre presente, incluso vacío.</summary>
    private static void WriteRefund(Utf8JsonWriter j, RefundRequestInfo refund)
    {
        j.WriteStartObject("refund");
        // Surrounding whitespace is dropped so the server receives the bare address; an unknown
        // email is written as null.
        j.WriteString("email", refund.Email?.Trim());
        if (refund.PassExpiresAt is { } passExpiresAt) j.WriteString("passExpiresAt", Iso(passExpiresAt));
        else j.WriteNull("passExpiresAt");
        var usage = refund.Usage;
        j.WriteStartObject("usage");
        j.WriteNumber("sessions", usage.Sessions);
        j.WriteNumber("forms", usage.Forms);
        j.WriteNumber("submits", usage.Submits);
        if (usage.FirstUseAt is { } first) j.WriteString("firstUseAt", Iso(first));
        else j.WriteNull("firstUseAt");
        if (usage.LastUseAt is { } last) j.WriteString("lastUseAt", Iso(last));
        else j.WriteNull("lastUseAt");
        j.WriteStartArray("bookings");
        // Como mucho 20 reservas.
        foreach (var booking in usage.Bookings.Take(20))
        {
            j.WriteStartObject();
            j.WriteString("ref", booking.Ref);
            j.WriteString("at", Iso(booking.At));
            j.WriteEndObject();
        }
        j.WriteEndArray();
        j.WriteEndObject();
        // Closes the refund object opened at the top of this method.
        j.WriteEndObject();
    }

    /// <summary>
    /// Normalised to UTC with milliseconds: 10:00:00 at +02:00 becomes "…T08:00:00.000Z".
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
