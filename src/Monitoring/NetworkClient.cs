using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace NorriTo.Monitoring;

/// <summary>
/// Mantém a ligação deste cliente com o servidor de monitoramento em tempo real: WebSocket
/// com fallback para polling (<c>GET /v1/poll</c>) quando o WebSocket falha seguidamente.
/// </summary>
/// <remarks>
/// <para>Cada conexão: hello → welcome (guarda os parâmetros do servidor) →
/// <c>found</c>/<c>closed</c> enfileirados → <c>ping</c> periódico; sem nada recebido além do
/// prazo, a conexão cai. Wake recebido dispara <see cref="WakeReceived"/>. Falha de rede
/// reconecta com backoff; após <c>PollAfterFailures</c> falhas seguidas passa a polling por
/// <c>WebSocketRetryInterval</c> e então tenta o WebSocket de novo. Códigos de fechamento que
/// pedem fallback encerram no modo local e <see cref="FellBack"/> diz por quê. Antes do
/// welcome nada é enfileirado: os envios devolvem <c>false</c>.</para>
/// <para>Threads: <see cref="Start"/>, <see cref="StopAsync"/> e <see cref="DisposeAsync"/>
/// são chamados pelo dono; <see cref="SendFound"/>/<see cref="SendClosed"/>
/// podem rodar de qualquer thread; os eventos são disparados do laço de rede e
/// <c>WakeReceived</c> deve ser barato.</para>
/// </remarks>
public sealed class NetworkClient : IAsyncDisposable
{
    private readonly NetworkClientOptions options;
    private readonly HttpClient http;
    private readonly CancellationTokenSource cts = new();
    private Task? runTask;
    private volatile Channel<string>? outbound;
    private volatile bool stopping;
    private string runId = NetworkProtocol.NewRunId();
    private NetworkParams serverParams = NetworkProtocol.DefaultParams;

    /// <summary>Cria o cliente; nada acontece até <see cref="Start"/>.</summary>
    /// <param name="options">Endereço, serviço/consulado, timings e logger.</param>
    /// <param name="http">HTTP para o fallback por polling.</param>
    public NetworkClient(NetworkClientOptions options, HttpClient http)
    {
        this.options = options;
        this.http = http;
    }

    /// <summary>Estado da ligação (ver exceções em <see cref="NetworkConnectionState"/>).</summary>
    public NetworkConnectionState State { get; private set; }

    /// <summary>Pessoas na mesma vaga (refletido nos welcomes).</summary>
    public int Peers { get; private set; }

    /// <summary>Parâmetros do servidor (defaults até o primeiro welcome).</summary>
    public NetworkParams Params => serverParams;

    /// <summary>Estado mudou (qualquer thread de rede).</summary>
    public event Action<NetworkConnectionState, int>? StateChanged;

    /// <summary>Wake recebido; no polling, deduplicado por episódio. Deve ser barato.</summary>
    public event Action<NetworkWake>? WakeReceived;

    /// <summary>Caiu para o modo local de vez (o servidor pediu, pelo WebSocket ou pelo polling).</summary>
    public event Action<NetworkFallbackReason>? FellBack;

    /// <summary>Começa a manter o canal (idempotente).</summary>
    public void Start()
    {
        if (runTask is null)
        {
            runTask = Task.Run(() => RunAsync(cts.Token));
        }
    }

    /// <summary>Reporta "agenda na tela". <c>false</c> se ainda não houver welcome.</summary>
    public bool SendFound(DateTime atUtc) => Enqueue(NetworkProtocol.Found(atUtc));

    /// <summary>Reporta que o episódio fechou. <c>false</c> se ainda não houver welcome.</summary>
    public bool SendClosed(string episode) => Enqueue(NetworkProtocol.Closed(episode));

    private bool Enqueue(string message) => outbound?.Writer.TryWrite(message) ?? false;

    /// <summary>
    /// Encerra: manda <c>bye</c> (melhor esforço), espera até ~2,5 s, cancela o laço e aguarda seu fim.
    /// Falha de rede ao encerrar nunca propaga; o estado final é <see cref="NetworkConnectionState.Stopped"/>.
    /// </summary>
    public async Task StopAsync()
    {
        // A second call, or a call before Start, does not wait again; it only makes sure the state
        // reads Stopped.
        if (runTask is null || stopping)
        {
            SetState(NetworkConnectionState.Stopped);
            return;
        }

        stopping = true;
        var channel = outbound;
        // Bye is queued behind any pending messages and completing the writer lets the sender
        // close the output after draining.
        channel?.Writer.TryWrite(NetworkProtocol.Bye());
        channel?.Writer.TryComplete();
        // Gives the loop up to 2.5 s to send bye and close by itself before cancelling hard.
        await Task.WhenAny(runTask, Task.Delay(2500)).ConfigureAwait(false);
        cts.Cancel();
        try
        {
            await runTask.ConfigureAwait(false);
        }
        catch
        {
            // Laço cancelado: o estado fica em Stopped logo abaixo.
        }

        SetState(NetworkConnectionState.Stopped);
    }

    /// <summary>Encerra e libera o <c>CancellationTokenSource</c>.</summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        cts.Dispose();
    }

    /// <summary>
    /// Consulta oportunista <c>GET /v1/status</c> com timeout curto (8 s). <c>null</c> em
    /// QUALQUER falha (rede, status, JSON): o app funciona igual, só em modo local.
    /// </summary>
    public static async Task<NetworkServerInfo?> GetStatusAsync(
        HttpClient http, string baseUrl, CancellationToken ct = default)
    {
        // Only the listed exception types become null; others still propagate to the caller.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var response = await http.GetAsync(
                baseUrl.TrimEnd('/') + "/v1/status", timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return NetworkProtocol.ParseStatus(
                await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        var attempt = 0;
        try
        {
            while (!ct.IsCancellationRequested && !stopping)
            {
                // Once the streak reaches PollAfterFailures, each pass polls for
                // WebSocketRetryInterval and then still tries one WebSocket connection before
                // deciding again.
                if (failures >= options.PollAfterFailures)
                {
                    SetState(NetworkConnectionState.Polling);
                    if (await PollPhaseAsync(ct).ConfigureAwait(false))
                    {
                        return;
                    }
                }
                else
                {
                    // Connecting is kept only for the very first attempt; any later pass through
                    // here, including after polling or a new run, reports Reconnecting.
                    SetState(failures == 0 && State == NetworkConnectionState.Connecting
                        ? NetworkConnectionState.Connecting
                        : NetworkConnectionState.Reconnecting);
                }

                LogLine($"conexão {++attempt}: abrindo (falhas seguidas={failures}, estado={State})");
                var started = DateTime.UtcNow;
                var outcome = await ConnectOnceAsync(ct).ConfigureAwait(false);
                if (stopping || ct.IsCancellationRequested)
                {
                    return;
                }

                LogLine($"conexão {attempt}: terminou após {(DateTime.UtcNow - started).TotalSeconds:0.#} s; welcome={(outcome.Welcomed ? "sim" : "não")}; ação={outcome.Action}; motivo={outcome.Why}");
                switch (outcome.Action)
                {
                    case NetworkCloseAction.Fallback:
                        LogLine($"volta ao modo local: {outcome.Fallback}");
                        Fall(outcome.Fallback);
                        return;
                    case NetworkCloseAction.NewRunReconnect:
                        // A new run id is made and the loop reconnects at once, with no delay and
                        // no change to the failure streak.
                        runId = NetworkProtocol.NewRunId();
                        continue;
                    case NetworkCloseAction.BackOff:
                        ++failures;
                        break;
                    default:
                        // A connection that reached welcome resets the streak to 1, so one drop
                        // after a good session never jumps straight to polling; a failure before
                        // welcome adds to the streak.
                        failures = outcome.Welcomed ? 1 : failures + 1;
                        break;
                }

                // Backoff never sees zero: NewRunReconnect skips this wait, and every other path
                // has raised failures to at least 1 here.
                var wait = options.Backoff(Math.Max(1, failures), options.Random());
                // The server's requested wait is capped at 300 s and only lengthens the local
                // backoff, never shortens it.
                var retryAfter = TimeSpan.FromSeconds(Math.Min(300, outcome.RetryAfterSeconds));
                if (retryAfter > wait)
                {
                    wait = retryAfter;
                }

                LogLine($"nova tentativa em {wait.TotalSeconds:0.#} s (falhas seguidas={failures})");
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Parada normal.
        }
        catch (Exception)
        {
            // O app nunca pode cair por causa disso; segue de forma autônoma.
        }
        finally
        {
            SetState(NetworkConnectionState.Stopped);
        }
    }
    private void Fall(NetworkFallbackReason reason)
    {
        // State is Stopped before FellBack fires, so handlers see the final state.
        SetState(NetworkConnectionState.Stopped);
        try
        {
            FellBack?.Invoke(reason);
        }
        catch
        {
            // O dono não derruba o laço.
        }
    }

    private async Task<ConnectOutcome> ConnectOnceAsync(CancellationToken ct)
    {
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        using var ws = new ClientWebSocket
        {
            Options = { CollectHttpResponseDetails = true },
        };
        var welcomed = false;
        var closeCode = 0;
        var retryAfter = 0;
        long lastRxTicks = DateTime.UtcNow.Ticks;
        var why = "conexão encerrada sem motivo informado";
        Task? sender = null;
        Task? pinger = null;
        Task? watchdog = null;
        try
        {
            try
            {
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                await ws.ConnectAsync(
                    MonitorNetworkEndpoints.WebSocketUri(options.BaseUrl, options.ServiceId, options.Consulate),
                    connectTimeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or OperationCanceledException)
            {
                // A stop from the owner propagates as cancellation; only connect timeouts and
                // network errors become an outcome.
                ct.ThrowIfCancellationRequested();
                var status = ws.HttpStatusCode;
                // The HTTP status of a rejected upgrade is mapped to a close code, so a refused
                // handshake can still ask for fallback or backoff like a close frame.
                var mapped = NetworkProtocol.CloseCodeForHttp((int)status);
                var failWhy = $"falha ao abrir ({ex.GetType().Name}, HTTP {(int)ws.HttpStatusCode})";
                return mapped is { } code
                    ? FromCloseCode(code, welcomed: false, retryAfter: 0, failWhy)
                    : new ConnectOutcome(NetworkCloseAction.Reconnect, false, Why: failWhy);
            }

            await SendTextAsync(
                ws,
                NetworkProtocol.Hello(runId, options.ServiceId, options.Consulate, options.AppVersion),
                connection.Token).ConfigureAwait(false);

            // Drena a fila em ordem; com o canal completo, fecha a saída com "bye".
            sender = Task.Run(async () =>
            {
                try
                {
                    await foreach (var message in channel.Reader.ReadAllAsync(connection.Token).ConfigureAwait(false))
                    {
                        await SendTextAsync(ws, message, connection.Token).ConfigureAwait(false);
                    }

                    if (ws.State == WebSocketState.Open)
                    {
                        await ws.CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure, "bye", connection.Token).ConfigureAwait(false);
                    }
                }
                catch
                {
                    // A conexão está caindo; o receive vai abortar pelo mesmo motivo.
                }
            }, CancellationToken.None);

            pinger = Task.Run(async () =>
            {
                try
                {
                    while (!connection.IsCancellationRequested)
                    {
                        await Task.Delay(options.PingInterval, connection.Token).ConfigureAwait(false);
                        if (welcomed)
                        {
                            channel.Writer.TryWrite(NetworkProtocol.Ping());
                        }
                    }
                }
                catch
                {
                    // Cancelado ao encerrar.
                }
            }, CancellationToken.None);

            // Sem welcome nesse prazo, a conexão cai e o laço tenta de novo.
            _ = Task.Delay(options.WelcomeTimeout, connection.Token).ContinueWith(
                _ =>
                {
                    // The welcome deadline only cancels if no welcome has arrived; it is skipped
                    // when the connection token is cancelled first.
                    if (!welcomed)
                    {
                        why = $"sem welcome em {options.WelcomeTimeout.TotalSeconds:0} s";
                        try
                        {
                            connection.Cancel();
                        }
                        catch
                        {
                            // Já cancelado.
                        }
                    }
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

            // Vigia: depois do welcome, sem nada recebido além de PongTimeout, derruba a conexão.
            watchdog = Task.Run(async () =>
            {
                try
                {
                    while (!connection.IsCancellationRequested)
                    {
                        await Task.Delay(options.WatchdogInterval, connection.Token).ConfigureAwait(false);
                        var silent = TimeSpan.FromTicks(
                            DateTime.UtcNow.Ticks - Volatile.Read(ref lastRxTicks));
                        // Silence counts only after welcome; before it, WelcomeTimeout is the
                        // limit.
                        if (welcomed && silent > options.PongTimeout)
                        {
                            why = $"sem resposta do servidor há {silent.TotalSeconds:0} s (vigia)";
                            try
                            {
                                connection.Cancel();
                            }
                            catch
                            {
                                // Já cancelado.
                            }

                            return;
                        }
                    }
                }
                catch
                {
                    // Cancelado ao encerrar.
                }
            }, CancellationToken.None);

            var buffer = new byte[4096];
            var text = new StringBuilder();
            // One decoder across fragments keeps a character split between two frames whole.
            var utf8 = Encoding.UTF8.GetDecoder();
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            while (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseSent)
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), connection.Token).ConfigureAwait(false);
                // Any received frame, including a close or binary one, counts as life for the
                // watchdog.
                Volatile.Write(ref lastRxTicks, DateTime.UtcNow.Ticks);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The socket's own close status is preferred over the frame result; with
                    // neither, Empty is used, whose numeric value decides below between Reconnect
                    // and a close-code action.
                    var status = ws.CloseStatus ?? result.CloseStatus ?? WebSocketCloseStatus.Empty;
                    closeCode = (int)status;
                    why = $"fechado pelo servidor (código {closeCode}, \"{ws.CloseStatusDescription}\")";
                    break;
                }

                if (result.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                text.Append(chars, 0, utf8.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                if (!result.EndOfMessage)
                {
                    // A message still unfinished past 4096 chars is dropped piecemeal: the buffer
                    // resets and only the later fragments reach the parser as one line.
                    if (text.Length > 4096)
                    {
                        text.Clear();
                    }

                    continue;
                }

                var line = text.ToString();
                text.Clear();
                switch (NetworkProtocol.ParseServerMessage(line))
                {
                    case NetworkProtocol.Welcome w:
                        serverParams = w.Params;
                        Peers = w.Peers;
                        if (!welcomed)
                        {
                            welcomed = true;
                            // The shared queue is published only after the first welcome, so
                            // SendFound and SendClosed return false until then; later welcomes
                            // just refresh params and peers.
                            outbound = channel;
                            SetState(NetworkConnectionState.Online);
                        }
                        else
                        {
                            // A repeat welcome may change Peers without changing State, and
                            // SetState would skip the event, so it is raised directly.
                            StateChanged?.Invoke(State, Peers);
                        }

                        break;
                    case NetworkProtocol.Wake wake:
                        // The episode from the socket is remembered so polling can ask for news
                        // since it and skip a wake already delivered.
                        lastEpisode = wake.Value.Episode;
                        try
                        {
                            WakeReceived?.Invoke(wake.Value);
                        }
                        catch
                        {
                            // O dono não derruba a rede.
                        }

                        break;
                    case NetworkProtocol.ServerError error:
                        // Several server errors in one connection keep the longest requested wait.
                        retryAfter = Math.Max(retryAfter, error.RetryAfterSeconds);
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timeout do welcome ou vigia: why já está preenchido.
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            why = $"erro de rede ({ex.GetType().Name}{((ex as WebSocketException)?.WebSocketErrorCode is { } wse ? $", {wse}" : "")})";
        }
        finally
        {
            // The queue is unpublished before the channel is completed, so new sends fail fast
            // instead of writing into a finished connection.
            outbound = null;
            // Completing the channel lets the sender finish its drain; cancelling right after
            // stops it even if a send is blocked.
            channel.Writer.TryComplete();
            try
            {
                connection.Cancel();
            }
            catch
            {
                // Já cancelado.
            }

            if (sender is not null)
            {
                try
                {
                    await sender.ConfigureAwait(false);
                }
                catch
                {
                    // A conexão já está caindo.
                }
            }

            if (pinger is not null)
            {
                try
                {
                    await pinger.ConfigureAwait(false);
                }
                catch
                {
                    // Cancelado ao encerrar.
                }
            }

            if (watchdog is not null)
            {
                try
                {
                    await watchdog.ConfigureAwait(false);
                }
                catch
                {
                    // Cancelado ao encerrar.
                }
            }

            try
            {
                ws.Abort();
            }
            catch
            {
                // Já fechado.
            }
        }

        // Without a close code (timeouts, network errors, aborts) the outcome is a plain
        // reconnect.
        return closeCode == 0
            ? new ConnectOutcome(NetworkCloseAction.Reconnect, welcomed, Why: why)
            : FromCloseCode(closeCode, welcomed, retryAfter, why);
    }

    private static ConnectOutcome FromCloseCode(int code, bool welcomed, int retryAfter, string why)
    {
        var action = NetworkProtocol.ActionForClose(code);
        return new ConnectOutcome(
            action,
            welcomed,
            retryAfter,
            action == NetworkCloseAction.Fallback
                ? NetworkProtocol.FallbackReasonForClose(code)
                : NetworkFallbackReason.InvalidRequest,
            why);
    }

    private void LogLine(string message)
    {
        try
        {
            options.Log?.Invoke(message);
        }
        catch
        {
            // O logador nunca derruba o laço.
        }
    }

    private static Task SendTextAsync(ClientWebSocket ws, string message, CancellationToken ct) =>
        ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, endOfMessage: true, ct);

    private async Task<bool> PollPhaseAsync(CancellationToken ct)
    {
        var phaseEnd = DateTime.UtcNow + options.WebSocketRetryInterval;
        while (DateTime.UtcNow < phaseEnd && !stopping)
        {
            var fallback = await PollOnceAsync(ct).ConfigureAwait(false);
            if (fallback is { } reason)
            {
                Fall(reason);
                return true;
            }

            // Two or more failed polls in a row report Offline; a good poll resets the count and
            // the state.
            SetState(pollFailures >= 2 ? NetworkConnectionState.Offline : NetworkConnectionState.Polling);
            // The interval comes from the server's latest params unless overridden; jitter of 0.9
            // to 1.1 spreads requests, e.g. 30 s gives 27 to 33 s.
            var interval = options.PollIntervalOverride ?? TimeSpan.FromSeconds(serverParams.PollSeconds);
            var jitter = 0.9 + (0.2 * options.Random());
            await Task.Delay(TimeSpan.FromMilliseconds(interval.TotalMilliseconds * jitter), ct).ConfigureAwait(false);
        }

        return false;
    }

    private int pollFailures;
    private string? lastEpisode;

    private async Task<NetworkFallbackReason?> PollOnceAsync(CancellationToken ct)
    {
        try
        {
            var endpoint = options.BaseUrl.TrimEnd('/')
                + "/v1/poll?svc=" + Uri.EscapeDataString(options.ServiceId)
                + "&cons=" + Uri.EscapeDataString(options.Consulate ?? "")
                + "&run=" + Uri.EscapeDataString(runId)
                + "&since=" + Uri.EscapeDataString(lastEpisode ?? "");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var response = await http.GetAsync(endpoint, timeout.Token).ConfigureAwait(false);

            // A status that maps to a fallback close code ends the client just like on the
            // WebSocket, before the success check.
            if (NetworkProtocol.CloseCodeForHttp((int)response.StatusCode) is { } closeCode
                && NetworkProtocol.ActionForClose(closeCode) == NetworkCloseAction.Fallback)
            {
                return NetworkProtocol.FallbackReasonForClose(closeCode);
            }

            if (!response.IsSuccessStatusCode)
            {
                ++pollFailures;
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            if (!NetworkProtocol.TryParsePoll(body, out var wake, out var poll))
            {
                ++pollFailures;
                return null;
            }

            pollFailures = 0;
            serverParams = poll;
            // Polling repeats the current wake each time, so only a new episode is passed to the
            // app.
            if (wake is not null && wake.Episode != lastEpisode)
            {
                lastEpisode = wake.Episode;
                try
                {
                    WakeReceived?.Invoke(wake);
                }
                catch
                {
                    // O dono não derruba a rede.
                }
            }

            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // On owner cancellation the exception propagates; a 10 s timeout counts as one
            // failure.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            ++pollFailures;
            return null;
        }
    }

    private void SetState(NetworkConnectionState state)
    {
        // Repeated states raise no event and no log line.
        if (State == state)
        {
            return;
        }

        LogLine($"estado: {State} -> {state}");
        State = state;
        try
        {
            StateChanged?.Invoke(state, Peers);
        }
        catch
        {
            // O dono não derruba o laço.
        }
    }

    // Ação, welcome, espera pedida e motivo de uma conexão que acabou.
    private sealed record ConnectOutcome(
        NetworkCloseAction Action,
        bool Welcomed,
        int RetryAfterSeconds = 0,
        NetworkFallbackReason Fallback = NetworkFallbackReason.InvalidRequest,
        string Why = "");
}
