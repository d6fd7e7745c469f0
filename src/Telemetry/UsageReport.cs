namespace NorriTo.Telemetry;

/// <summary>Una reserva en la petición de reembolso: <c>ref</c> + cuándo.</summary>
public sealed record UsageBooking(string Ref, DateTimeOffset At);

/// <summary>Objeto <c>refund</c>: el email del cliente, si lo sabe (con el pase caducado
/// puede faltar), y cuándo acabó el pase, si lo sabe, más el uso. <c>bookings</c> nunca se
/// omite (array, aunque esté vacío) cuando la categoría es <c>refund</c>.</summary>
public sealed record RefundRequestInfo(
    string? Email,
    DateTimeOffset? PassExpiresAt,
    UsageSummary Usage);
