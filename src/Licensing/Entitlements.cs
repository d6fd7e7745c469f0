using System.Collections.Generic;
using System.Linq;

namespace NorriTo.Licensing;

/// <summary>
/// A feature the product gates on the paid plan, with the metadata the upsell UX needs.
/// </summary>
public sealed record FeatureInfo(
    AppFeature Feature,
    LicensePlan RequiredPlan,
    string FreeLimitDescription,
    string TitleKey,
    string MessageKey);

/// <summary>
/// What the current plan permits: either everything (complete) or the reduced offer.
/// </summary>
public sealed class PlanEntitlements
{
    /// <summary>Built only by <see cref="Entitlements"/>.</summary>
    internal PlanEntitlements(bool complete) => IsComplete = complete;

    public bool IsComplete { get; }

    /// <summary>
    /// Every feature follows the plan as a whole; the feature argument does not change the answer.
    /// </summary>
    public bool Allows(AppFeature feature) => IsComplete;

    /// <summary>What the form filler does — full, or partial when the plan is not complete.</summary>
    public FormFillMode FillMode => IsComplete ? FormFillMode.Full : FormFillMode.Partial;

    /// <summary>Best-slot scan, or first-available-day when the plan is not complete.</summary>
    public CalendarScanMode CalendarScanMode => IsComplete ? CalendarScanMode.BestSlot : CalendarScanMode.FirstAvailableDay;

    /// <summary>Whether the attachments feature is available at all.</summary>
    public bool AttachmentsEnabled => IsComplete;
}

/// <summary>
/// The per-feature tiering: the paid plan permits everything, the free plan the reduced offer.
/// </summary>
public static class Entitlements
{
    /// <summary>
    /// Every registered feature requires the Complete plan; its title and message keys derive from
    /// keyName, e.g. "formFill" gives "entitlement.formFill.title".
    /// </summary>
    static FeatureInfo Make(AppFeature feature, string freeLimit, string keyName) =>
        new(feature, LicensePlan.Complete, freeLimit, $"entitlement.{keyName}.title", $"entitlement.{keyName}.message");

    /// <summary>Fixed entitlement objects, so a plan query allocates nothing.</summary>
    static readonly PlanEntitlements FreePlan = new(complete: false);
    /// <summary>
    /// These two instances are the only ones For returns, so callers may compare by reference.
    /// </summary>
    static readonly PlanEntitlements CompletePlan = new(complete: true);

    /// <summary>
    /// ToDictionary throws at type initialisation if a feature is registered twice, and Info throws
    /// KeyNotFoundException for a feature left out.
    /// </summary>
    static readonly IReadOnlyDictionary<AppFeature, FeatureInfo> Registry = new[]
    {
        Make(AppFeature.FormFill,
            "Preenchimento parcial: só campos de texto digitado; listas, opções e campos dependentes manuais",
            "formFill"),
        Make(AppFeature.Attachments,
            "Sem reaplicação automática dos arquivos; o usuário anexa os arquivos manualmente (a captura vale para todos)",
            "attachments"),
        Make(AppFeature.OtpTurbo,
            "OTP padrão (pedido automático ao entrar no formulário); sem botão OTP, cronômetro e Auto OTP",
            "otpTurbo"),
        Make(AppFeature.OtpAutoFill,
            "Sem captura do OTP do AldaLor; o usuário cola o código manualmente",
            "otpAutoFill"),
        Make(AppFeature.CalendarBestSlot,
            "Varredura pelo primeiro dia disponível, sem escolha do melhor horário",
            "calendarBestSlot"),
        Make(AppFeature.OneClickBooking,
            "Sem agendamento em 1 clique",
            "oneClickBooking"),
    }.ToDictionary(f => f.Feature);

    /// <summary>
    /// A fresh list on each call, so callers cannot alter the registry through it.
    /// </summary>
    public static IReadOnlyCollection<FeatureInfo> All => Registry.Values.ToList();

    public static FeatureInfo Info(AppFeature feature) => Registry[feature];

    /// <summary>Only a complete license whose portal account matches receives the complete plan; anything else —
    /// no snapshot, not complete, or a portal account mismatch — receives the reduced one.</summary>
    public static PlanEntitlements For(LicenseSnapshot? snapshot) =>
        snapshot is { IsComplete: true, PortalAccountMismatch: false } ? CompletePlan : FreePlan;
}
