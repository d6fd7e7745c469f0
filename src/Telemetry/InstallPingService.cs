using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using NorriTo.Storage;

namespace NorriTo.Telemetry;

public sealed class InstallPingService
{
    public const int SchemaVersion = 1;
    private const string PingPath = "/install-ping";
    private const string ForgetPath = "/install-forget";
    private const string StateFileName = "install.json";

    private static readonly JsonSerializerOptions StateOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string statePath;
    private readonly HttpClient http;
    private readonly string pingEndpoint;
    private readonly string forgetEndpoint;
    private readonly Func<bool> enabled;
    private readonly Func<string> appVersion;
    private readonly Func<string> language;
    private readonly Func<DateTime> utcNow;
    private readonly SemaphoreSlim gate = new(1, 1);

    public InstallPingService(
        string directory,
        HttpClient http,
        string baseUrl,
        Func<bool> enabled,
        Func<string> appVersion,
        Func<string> language,
        Func<DateTime>? utcNow = null)
    {
        statePath = Path.Combine(directory, StateFileName);
        this.http = http;
        var origin = baseUrl.TrimEnd('/');
        pingEndpoint = origin + PingPath;
        forgetEndpoint = origin + ForgetPath;
        this.enabled = enabled;
        this.appVersion = appVersion;
        this.language = language;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public string? CurrentId => ReadState().Id;

    public async Task<InstallPingOutcome> RunAsync(CancellationToken ct = default)
    {
        try
        {
            // Zero timeout: a run that overlaps one already in progress returns NotDue at once
            // instead of waiting.
            if (!await gate.WaitAsync(0, ct))
            {
                return InstallPingOutcome.NotDue;
            }

            try
            {
                var stored = ReadState();
                var state = stored;

                if (!this.enabled())
                {
                    if (state.Id is not null)
                    {
                        // Turning off drops the id and keeps it as the forget id unless an earlier
                        // forget is still pending, so the oldest undelivered id is erased first.
                        state = state with { Id = null, LastSentDay = null, Forget = state.Forget ?? state.Id };
                    }

                    state = await ResolveForgetAsync(state, ct);
                    Save(stored, state);
                    return InstallPingOutcome.Disabled;
                }

                // A pending forget is sent before any new ping, even when the service is enabled.
                state = await ResolveForgetAsync(state, ct);
                var today = Day(this.utcNow());
                // At most one delivered or rejected ping per UTC day for the same id.
                if (state.Id is not null && state.LastSentDay == today)
                {
                    Save(stored, state);
                    return InstallPingOutcome.NotDue;
                }

                // A new random id is created only when none is stored, e.g. after turning back on.
                var id = state.Id ?? NewId();
                state = state with { Id = id };
                var body = JsonSerializer.Serialize(new
                {
                    v = SchemaVersion,
                    id,
                    app = this.appVersion(),
                    lang = this.language(),
                });
                switch (await PostAsync(pingEndpoint, body, ct))
                {
                    case PostResult.Delivered:
                        // The id is written only along with the save, so a ping that never returns
                        // from this path persists nothing.
                        Save(stored, state with { LastSentDay = today });
                        return InstallPingOutcome.Sent;
                    case PostResult.Rejected:
                        // A non recoverable rejection still closes today's window.
                        Save(stored, state with { LastSentDay = today });
                        return InstallPingOutcome.Rejected;
                    default:
                        // On retry the id is still saved, so the next attempt reuses it instead of
                        // minting another.
                        Save(stored, state);
                        return InstallPingOutcome.Retry;
                }
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return InstallPingOutcome.Retry;
        }
    }

    public void Disable()
    {
        try
        {
            // Waits for an in-progress run so the two never write the state file at the same time.
            gate.Wait();
            try
            {
                var state = ReadState();
                if (state.Id is null)
                {
                    return;
                }

                WriteState(state with { Id = null, LastSentDay = null, Forget = state.Forget ?? state.Id });
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    // A retry keeps the pending id for the next run; Delivered and Rejected both clear it.
    private async Task<State> ResolveForgetAsync(State state, CancellationToken ct)
    {
        if (state.Forget is null)
        {
            return state;
        }

        var body = JsonSerializer.Serialize(new { v = SchemaVersion, id = state.Forget });
        var result = await PostAsync(forgetEndpoint, body, ct);
        return result == PostResult.Retry ? state : state with { Forget = null };
    }

    private async Task<PostResult> PostAsync(string endpoint, string body, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await this.http.PostAsync(endpoint, content, ct);
            if (response.IsSuccessStatusCode)
            {
                return PostResult.Delivered;
            }

            var code = (int)response.StatusCode;
            // Status 429 and all 5xx are treated as temporary; any other non-success status is
            // final.
            return response.StatusCode == HttpStatusCode.TooManyRequests || code >= 500
                ? PostResult.Retry
                : PostResult.Rejected;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A timeout is retryable, but a cancel asked for by the caller is rethrown.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            return PostResult.Retry;
        }
    }

    /// <summary>
    /// Invariant culture keeps the day key stable whatever the user's locale.
    /// </summary>
    private static string Day(DateTime utc) => utc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, exactly what Valid accepts.
    /// </summary>
    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private State ReadState()
    {
        try
        {
            if (!File.Exists(this.statePath))
            {
                return new State();
            }

            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(this.statePath), StateOptions) ?? new State();
            // Ids that are not 32 lowercase hex characters are discarded on read, so a hand-edited
            // file cannot send arbitrary text.
            return state with { Id = Valid(state.Id), Forget = Valid(state.Forget) };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable state file is treated as empty, which mints a new id next time.
            return new State();
        }
    }

    private static string? Valid(string? id)
    {
        if (id is null || id.Length != 32 || !id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            return null;
        }

        return id;
    }

    private void Save(State before, State after)
    {
        // Records compare by value, so an unchanged state causes no disk write.
        if (after != before)
        {
            WriteState(after);
        }
    }

    private void WriteState(State state)
    {
        try
        {
            // The write goes through AtomicFile; write errors are swallowed and the run goes on.
            AtomicFile.WriteAllText(statePath, JsonSerializer.Serialize(state, StateOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record State(string? Id = null, string? LastSentDay = null, string? Forget = null);

    private enum PostResult
    {
        Delivered,

        Rejected,

        Retry,
    }
}
