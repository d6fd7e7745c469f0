namespace NorriTo.Monitoring;

/// <summary>
/// Рішення щодо чергового кроку: що робити і скільки чекати. Базовий крок — <c>Backoff[min(tries, останній)]</c>
/// з ± 20 % джитером; усі класи, крім Login, зверху обмежуються <c>BackoffCeiling</c> = 3 хв.
/// </summary>
public sealed record ResilienceStep(ResiliencePhase Phase, TimeSpan Wait, AttentionLevel Attention);

/// <summary>
/// Декларація інциденту: бюджети та пороги ескалації. Час — <c>TimeSpan</c>, що минув від початку інциденту.
/// </summary>
public sealed record IncidentRule(
    IncidentClass Class,
    TimeSpan[] Backoff,
    TimeSpan Patience,
    TimeSpan? SlowInterval,
    TimeSpan MaxTotal,
    int? MaxTries,
    TimeSpan? AttentionN1At,
    TimeSpan? AttentionN2At,
    /// <summary>
    /// Рівень, з яким інцидент стартує. N0 — тихо; <see cref="IncidentClass.WebView"/> одразу N2.
    /// </summary>
    AttentionLevel StartAttention = AttentionLevel.N0,
    /// <summary>
    /// Чи взагалі повторюємо цей збій. Інакше <see cref="Backoff"/> не використовується,
    /// а інцидент чекає до <see cref="MaxTotal"/> і зупиняється.
    /// </summary>
    bool Retries = true);

/// <summary>
/// Політика того, як клас інциденту переживає повтори:
/// backoff від часу, що минув, повільні інтервали, бюджети, пороги ескалації.
/// </summary>
public sealed class ResiliencePolicy(Func<double>? random = null)
{
    /// <summary>
    /// Tests can pass a fixed source; values outside 0..1 are clamped in Jitter, so 0 gives −20 %
    /// and 1 gives +20 %.
    /// </summary>
    private readonly Func<double> random = random ?? Random.Shared.NextDouble;

    /// <summary>Стеля backoff для класів, крім Login, = 3 хв.</summary>
    public static readonly TimeSpan BackoffCeiling = TimeSpan.FromMinutes(3);

    /// <summary>Джитер ± 20 %.</summary>
    public const double JitterFraction = 0.2;

    /// <summary>Бюджет одного фетча.</summary>
    public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(150);

    /// <summary>Страхувальний тайм-аут поверх <see cref="FetchTimeout"/>.</summary>
    public static readonly TimeSpan FetchScriptGuard = TimeSpan.FromSeconds(170);

    /// <summary>Скільки пропущених циклів поспіль піднімають attention до N1.</summary>
    public const int BusyCyclesForN1 = 2;

    /// <summary>Тривалість busy, після якої attention — N2.</summary>
    public static readonly TimeSpan BusyN2After = TimeSpan.FromMinutes(10);

    /// <summary>Скільки чекати на підтвердження продовження; також бюджет класу Limit.</summary>
    public static readonly TimeSpan ContinuePromptWait = TimeSpan.FromMinutes(10);

    /// <summary>Продовження після підтвердження — 720 хв.</summary>
    public static readonly TimeSpan ContinueExtension = TimeSpan.FromMinutes(720);

    /// <summary>Інтервали повторів логіну: 1, 3, 6 хв.</summary>
    public static readonly TimeSpan[] LoginRetryDelays =
    [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(3),
        TimeSpan.FromMinutes(6),
    ];

    /// <summary>Бюджет очікування сторінки входу.</summary>
    public static readonly TimeSpan LoginPageWait = TimeSpan.FromSeconds(40);

    /// <summary>Через скільки перевіряти, чи логін відхилено.</summary>
    public static readonly TimeSpan LoginRejectionCheckAfter = TimeSpan.FromSeconds(8);

    /// <summary>Відхилений логін (<see cref="Monitoring.LoginClass.Rejected"/>) повторюється лише раз.</summary>
    public const int MaxRejectedLoginRetries = 1;

    /// <summary>Повтор відхиленого логіну — 15 с + до 15 с джитеру.</summary>
    public static readonly TimeSpan RejectedLoginRetryBase = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan RejectedLoginRetryJitter = TimeSpan.FromSeconds(15);

    public const int MaxWebViewRecreations = 2;

    /// <summary>Поріг розбіжності годинника.</summary>
    public static readonly TimeSpan ClockSkewThreshold = TimeSpan.FromSeconds(2);

    /// <summary>Інтервал і максимальна тривалість сигналу тривоги.</summary>
    public static readonly TimeSpan AlarmInterval = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan AlarmMaxDuration = TimeSpan.FromMinutes(5);

    /// <summary>Політика кожного класу інциденту. Key: <see cref="IncidentClass"/>.</summary>
    public static readonly IReadOnlyDictionary<IncidentClass, IncidentRule> Rules =
        new Dictionary<IncidentClass, IncidentRule>
        {
            [IncidentClass.Congestion] = new(IncidentClass.Congestion,
                Backoff: [Sec(30), Min(1), Min(2), Min(3)],
                Patience: Min(30),
                SlowInterval: Min(5),
                MaxTotal: Min(120),
                MaxTries: null,
                // Перші 5 хв тихо (N0), далі N1, з 30 хв — N2.
                AttentionN1At: Min(5), AttentionN2At: Min(30)),

            // Немає з'єднання: повтор кожні 20 с до 120 хв.
            [IncidentClass.Offline] = new(IncidentClass.Offline,
                Backoff: [Sec(20)],
                Patience: Min(120),
                SlowInterval: null,
                MaxTotal: Min(120),
                MaxTries: null,
                AttentionN1At: Min(2), AttentionN2At: Min(15)),

            // Збій логіну: до 3 спроб за 60 хв, одразу N1.
            [IncidentClass.Login] = new(IncidentClass.Login,
                Backoff: LoginRetryDelays,
                Patience: Min(60),
                SlowInterval: null,
                MaxTotal: Min(60),
                MaxTries: 3,
                AttentionN1At: TimeSpan.Zero, AttentionN2At: null),

            // Невідома сторінка: до 10 хв і 3 спроб.
            [IncidentClass.UnknownPage] = new(IncidentClass.UnknownPage,
                Backoff: [Sec(30), Min(1), Min(2)],
                Patience: Min(10),
                SlowInterval: null,
                MaxTotal: Min(10),
                MaxTries: 3,
                AttentionN1At: null, AttentionN2At: Min(1)),

            // Безпека. Повторів немає (Retries: false).
            [IncidentClass.Security] = new(IncidentClass.Security,
                Backoff: [],
                Patience: TimeSpan.Zero,
                SlowInterval: null,
                MaxTotal: Min(10),
                MaxTries: null, AttentionN1At: null, AttentionN2At: null,
                StartAttention: AttentionLevel.N3,
                Retries: false),

            // Збій WebView: до двох пересоздань, одразу N2.
            [IncidentClass.WebView] = new(IncidentClass.WebView,
                Backoff: [Sec(5)],
                Patience: Min(10),
                SlowInterval: null,
                MaxTotal: Min(10),
                MaxTries: MaxWebViewRecreations,
                AttentionN1At: null, AttentionN2At: null,
                StartAttention: AttentionLevel.N2),

            // Ліміт: без повторів, чекає підтвердження до ContinuePromptWait.
            [IncidentClass.Limit] = new(IncidentClass.Limit,
                Backoff: [],
                Patience: TimeSpan.Zero,
                SlowInterval: null,
                MaxTotal: ContinuePromptWait,
                MaxTries: null, AttentionN1At: null, AttentionN2At: null,
                StartAttention: AttentionLevel.N2,
                Retries: false),

            // Мету знайдено — успішне завершення, N3.
            [IncidentClass.Found] = new(IncidentClass.Found,
                Backoff: [],
                Patience: TimeSpan.Zero,
                SlowInterval: null,
                MaxTotal: TimeSpan.Zero,
                MaxTries: null,
                AttentionN1At: null, AttentionN2At: null,
                StartAttention: AttentionLevel.N3,
                Retries: false),

            // Зупинка — N3.
            [IncidentClass.Stop] = new(IncidentClass.Stop,
                Backoff: [],
                Patience: TimeSpan.Zero,
                SlowInterval: null,
                MaxTotal: TimeSpan.Zero,
                MaxTries: null,
                AttentionN1At: null, AttentionN2At: null,
                StartAttention: AttentionLevel.N3,
                Retries: false),

            // Зайнято: без повторів і без бюджету; attention — через BusyAttention.
            [IncidentClass.Busy] = new(IncidentClass.Busy,
                Backoff: [],
                Patience: TimeSpan.Zero,
                SlowInterval: null,
                MaxTotal: TimeSpan.MaxValue,
                MaxTries: null, AttentionN1At: null, AttentionN2At: null,
                StartAttention: AttentionLevel.N0,
                Retries: false),
        };

    private static TimeSpan Sec(double seconds) => TimeSpan.FromSeconds(seconds);
    private static TimeSpan Min(double minutes) => TimeSpan.FromMinutes(minutes);

    /// <summary>Чи повторювати відхилений логін після <paramref name="rejectionsSoFar"/> відмов.</summary>
    public static bool ShouldRetryRejectedLogin(int rejectionsSoFar) => rejectionsSoFar <= MaxRejectedLoginRetries;

    /// <summary>Пауза перед повтором відхиленого логіну.</summary>
    public static TimeSpan RejectedLoginWait(Random rng) =>
        RejectedLoginRetryBase +
        TimeSpan.FromMilliseconds(rng.NextDouble() * RejectedLoginRetryJitter.TotalMilliseconds);

    /// <summary>Крок інциденту класу <paramref name="cls"/> через <paramref name="elapsed"/> і вже <paramref name="tries"/> спроб.</summary>
    public ResilienceStep Decide(IncidentClass cls, TimeSpan elapsed, int tries)
    {
        // Throws KeyNotFoundException for any class without an entry in Rules.
        var rule = Rules[cls];
        // Attention is computed before the stop checks, but every Stopped step returns N3
        // regardless of it.
        var attention = AttentionAt(rule, elapsed);

        // Без повторів: чекати до бюджету, потім стоп.
        if (!rule.Retries)
        {
            // Busy has MaxTotal = TimeSpan.MaxValue, so it never stops here and always holds;
            // Found and Stop have zero budget and stop on the first call.
            return elapsed >= rule.MaxTotal
                ? new ResilienceStep(ResiliencePhase.Stopped, TimeSpan.Zero, AttentionLevel.N3)
                : new ResilienceStep(ResiliencePhase.Hold, TimeSpan.Zero, attention);
        }

        // Вичерпано бюджет або спроби — стоп.
        if (elapsed >= rule.MaxTotal || (rule.MaxTries is { } max && tries >= max))
        {
            return new ResilienceStep(ResiliencePhase.Stopped, TimeSpan.Zero, AttentionLevel.N3);
        }

        // Після Patience — повільний темп SlowInterval.
        if (rule.SlowInterval is { } slow && elapsed >= rule.Patience)
        {
            // Slow interval skips the backoff ceiling, so Congestion after 30 min waits 4..6 min
            // rather than being cut to 3 min.
            return new ResilienceStep(ResiliencePhase.Slow, Jitter(slow, backoffCeiling: false), attention);
        }

        // Login — без стелі (1, 3, 6 хв); решта обмежена BackoffCeiling.
        var step = rule.Backoff[Math.Min(tries, rule.Backoff.Length - 1)];
        return new ResilienceStep(
            ResiliencePhase.Retry,
            Jitter(step, backoffCeiling: cls is not IncidentClass.Login),
            attention);
    }

    /// <summary>Attention за <paramref name="missedCycles"/> пропущених циклів поспіль і часом <paramref name="elapsed"/> у стані busy.</summary>
    public static AttentionLevel BusyAttention(int missedCycles, TimeSpan elapsed)
    {
        // The time check comes first, so a long busy spell reaches N2 even with zero missed
        // cycles.
        if (elapsed >= BusyN2After)
        {
            return AttentionLevel.N2;
        }
        // 0 or 1 missed cycles stay N0; 2 or more give N1.
        return missedCycles < BusyCyclesForN1 ? AttentionLevel.N0 : AttentionLevel.N1;
    }

    /// <summary>Пауза перед спробою логіну <paramref name="attempt"/> (1, 3, 6 хв з джитером). Поза межами → null.</summary>
    public TimeSpan? LoginRetryWait(int attempt) =>
        attempt >= 0 && attempt < LoginRetryDelays.Length
            ? Jitter(LoginRetryDelays[attempt], backoffCeiling: false)
            : null;

    /// <summary>Attention за правилом <paramref name="rule"/> через <paramref name="elapsed"/> — лише зростає від стартового.</summary>
    private static AttentionLevel AttentionAt(IncidentRule rule, TimeSpan elapsed)
    {
        var at = rule.StartAttention;
        // Levels only rise here: a rule starting at N2 or N3 is never lowered by an earlier N1
        // threshold.
        if (rule.AttentionN1At is { } n1 && elapsed >= n1 && at < AttentionLevel.N1)
        {
            at = AttentionLevel.N1;
        }
        // Both thresholds are checked independently, so a rule with only an N2 threshold
        // (UnknownPage) jumps from N0 straight to N2.
        if (rule.AttentionN2At is { } n2 && elapsed >= n2 && at < AttentionLevel.N2)
        {
            at = AttentionLevel.N2;
        }
        return at;
    }

    /// <summary>Джитер у межах <see cref="JitterFraction"/>; <paramref name="backoffCeiling"/> обмежує зверху до <see cref="BackoffCeiling"/>.</summary>
    private TimeSpan Jitter(TimeSpan value, bool backoffCeiling)
    {
        // Maps random r in 0..1 to a factor 0.8..1.2; e.g. 1 min with r = 0.75 gives 1.1 × 60 s =
        // 66 s. The ceiling is applied after jitter, so a 3 min step never exceeds 3 min.
        var jittered = TimeSpan.FromTicks(
            (long)(value.Ticks * (1 + (JitterFraction * ((2 * Math.Clamp(random(), 0, 1)) - 1)))));
        return backoffCeiling && jittered > BackoffCeiling ? BackoffCeiling : jittered;
    }
}
