// A plain stand-in for the monitoring service that NorriTo's NetworkClient and ConnectivityProbe
// talk to; the real service can't be had here. It relays one client's find to the other clients
// watching the same service and consulate, and nothing more. Wire format (the same as
// src/Monitoring/NetworkProtocol.cs):
//   GET /v1/ws?svc=S&cons=C   WebSocket, one JSON object per text frame.
//     client: {"type":"hello","run":R,"svc":S,"cons":C|null,"app":V}, {"type":"found","at":ISO},
//             {"type":"closed","episode":E}, {"type":"ping"}, {"type":"bye"}
//     server: {"type":"welcome","peers":N,"params":{"pollSeconds":30}} on hello, and again to the
//             others when N changes; {"type":"wake","episode":E,"foundAt":ISO,"expiresAt":ISO} to
//             the others on found; {"type":"pong"} on ping. A request without svc is refused
//             with HTTP 400, and a first frame that is not a valid hello closes with 4400.
//   GET /v1/poll?svc=S&cons=C&run=R&since=E  {"params":{"pollSeconds":30},"wake":{…}|null}
//   GET /v1/status                            {"ok":true,"peers":N}
// A base URL ending in /nows stands for a deployment whose WebSocket gateway is down:
// /nows/v1/ws answers 503 (try again later) and the other routes work as above.
// It also stands in for the telemetry collectors: POST /events, /booking-data, /install-ping,
// /install-forget and /reports each take a JSON body, print what arrived (route, size, item
// count) and answer 200; /reports answers {"ok":true,"protocol":"GMT-XXXX-XXXX"} with a fresh code.
// A body that is not JSON is refused with 400.
// It prints one line for each connection, frame and request it takes.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace MonitorStandIn;

/// <summary>The stand-in monitoring service, as a web application bound to one loopback address and port.</summary>
public static class StandInServer
{
    public const int PollSeconds = 30;
    public static readonly TimeSpan EpisodeLifetime = TimeSpan.FromMinutes(5);

    public static WebApplication Build(IPAddress address, int port, Action<string> log)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => options.Listen(address, port));
        var app = builder.Build();
        var rooms = new Rooms(log);

        app.UsePathBase("/nows");
        app.UseWebSockets();
        app.Use(async (context, next) =>
        {
            log($"{context.Request.Method} {context.Request.PathBase}{context.Request.Path}{context.Request.QueryString}");
            await next(context);
        });

        app.Map("/v1/ws", async context =>
        {
            if (context.Request.PathBase == "/nows")
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            }
            var svc = context.Request.Query["svc"].ToString();
            if (!context.WebSockets.IsWebSocketRequest || svc.Length == 0)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await rooms.ServeAsync(socket, svc, context.Request.Query["cons"].ToString(), context.RequestAborted);
        });

        app.MapGet("/v1/poll", (HttpContext context) =>
        {
            var svc = context.Request.Query["svc"].ToString();
            if (svc.Length == 0) return Results.StatusCode(StatusCodes.Status400BadRequest);
            var episode = rooms.OpenEpisode(svc, context.Request.Query["cons"].ToString());
            return Results.Text(Json(new { @params = new { pollSeconds = PollSeconds }, wake = episode?.ToWire() }),
                "application/json");
        });

        app.MapGet("/v1/status", () => Results.Text(Json(new { ok = true, peers = rooms.Connected }), "application/json"));

        foreach (var route in new[] { "/events", "/booking-data", "/install-ping", "/install-forget", "/reports" })
        {
            app.MapPost(route, async (HttpContext context) =>
            {
                using var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body);
                if (ItemCount(body.ToArray()) is not { } items)
                {
                    log($"{route}: {body.Length} bytes, not JSON; refused");
                    return Results.StatusCode(StatusCodes.Status400BadRequest);
                }
                log($"{route}: {body.Length} bytes, {items} item(s)");
                return route == "/reports"
                    ? Results.Text(Json(new { ok = true, protocol = NewProtocol() }), "application/json")
                    : Results.Ok();
            });
        }
        return app;
    }

    /// <summary>How many items a collector body carries (its "events" or "items" list, else 1); null when it is not JSON.</summary>
    private static int? ItemCount(byte[] body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                   && (root.TryGetProperty("events", out var list) || root.TryGetProperty("items", out list))
                   && list.ValueKind == JsonValueKind.Array
                ? list.GetArrayLength()
                : 1;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A report protocol: GMT-, four, a dash, four, without I, L, O, 0 or 1.</summary>
    private static string NewProtocol()
    {
        const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var code = System.Security.Cryptography.RandomNumberGenerator.GetItems<char>(alphabet, 8);
        return $"GMT-{new string(code, 0, 4)}-{new string(code, 4, 4)}";
    }

    internal static string Json(object value) => JsonSerializer.Serialize(value);

    internal static string Iso(DateTime utc) =>
        utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/// <summary>An open episode: a calendar was found and the others are woken until it expires.</summary>
internal sealed record Episode(string Id, DateTime FoundAtUtc, DateTime ExpiresAtUtc)
{
    public object ToWire() => new
    {
        episode = Id,
        foundAt = StandInServer.Iso(FoundAtUtc),
        expiresAt = StandInServer.Iso(ExpiresAtUtc),
    };
}

/// <summary>The clients connected per service and consulate, and each room's open episode.</summary>
internal sealed class Rooms(Action<string> log)
{
    private sealed class Client(WebSocket socket)
    {
        private readonly SemaphoreSlim sendLock = new(1, 1);

        public async Task SendAsync(string text)
        {
            await sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally { sendLock.Release(); }
        }
    }

    private readonly object sync = new();
    private readonly Dictionary<string, List<Client>> members = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Episode> episodes = new(StringComparer.Ordinal);

    public int Connected
    {
        get { lock (sync) return members.Values.Sum(list => list.Count); }
    }

    private static string Key(string svc, string? cons) => svc + "|" + (cons ?? "");

    public Episode? OpenEpisode(string svc, string? cons) =>
        episodes.TryGetValue(Key(svc, cons), out var episode) && episode.ExpiresAtUtc > DateTime.UtcNow ? episode : null;

    public async Task ServeAsync(WebSocket socket, string svc, string cons, CancellationToken aborted)
    {
        var key = Key(svc, cons);
        var client = new Client(socket);
        var joined = false;
        log($"ws {key}: connected");
        try
        {
            while (await ReceiveAsync(socket, aborted) is { } frame)
            {
                log($"ws {key}: {frame}");
                var root = Parse(frame);
                var type = Str(root, "type");
                if (!joined)
                {
                    if (type != "hello" || Str(root, "run") is not { Length: > 0 } || Str(root, "svc") != svc
                        || Str(root, "app") is not { Length: > 0 })
                    {
                        log($"ws {key}: first frame is not a valid hello; closing with 4400");
                        await socket.CloseAsync((WebSocketCloseStatus)4400, "hello expected", CancellationToken.None);
                        return;
                    }
                    joined = true;
                    await JoinAsync(key, client);
                    continue;
                }

                switch (type)
                {
                    case "ping":
                        await client.SendAsync("""{"type":"pong"}""");
                        break;
                    case "found" when DateTimeOffset.TryParse(Str(root, "at"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at):
                        var episode = episodes.AddOrUpdate(key,
                            _ => NewEpisode(at.UtcDateTime),
                            (_, open) => open.ExpiresAtUtc > DateTime.UtcNow ? open : NewEpisode(at.UtcDateTime));
                        await SendToOthersAsync(key, client, StandInServer.Json(new
                        {
                            type = "wake", episode = episode.Id,
                            foundAt = StandInServer.Iso(episode.FoundAtUtc),
                            expiresAt = StandInServer.Iso(episode.ExpiresAtUtc),
                        }));
                        break;
                    case "closed":
                        if (episodes.TryGetValue(key, out var current) && current.Id == Str(root, "episode"))
                            episodes.TryRemove(key, out _);
                        break;
                    case "bye":
                        break;
                }
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            log($"ws {key}: dropped ({ex.GetType().Name})");
        }
        finally
        {
            if (joined) await LeaveAsync(key, client);
            log($"ws {key}: disconnected");
        }
    }

    private static Episode NewEpisode(DateTime foundAtUtc) =>
        new(Guid.NewGuid().ToString("N")[..12], foundAtUtc, foundAtUtc + StandInServer.EpisodeLifetime);

    private async Task JoinAsync(string key, Client client)
    {
        lock (sync)
        {
            if (!members.TryGetValue(key, out var list)) members[key] = list = [];
            list.Add(client);
        }
        await WelcomeAllAsync(key);
    }

    private async Task LeaveAsync(string key, Client client)
    {
        lock (sync)
        {
            if (members.TryGetValue(key, out var list) && list.Remove(client) && list.Count == 0) members.Remove(key);
        }
        await WelcomeAllAsync(key);
    }

    /// <summary>A fresh welcome to everyone in the room, so each sees the new count.</summary>
    private async Task WelcomeAllAsync(string key)
    {
        List<Client> list;
        lock (sync) list = members.TryGetValue(key, out var found) ? [.. found] : [];
        var welcome = StandInServer.Json(new { type = "welcome", peers = list.Count, @params = new { pollSeconds = StandInServer.PollSeconds } });
        foreach (var member in list) await member.SendAsync(welcome);
    }

    private async Task SendToOthersAsync(string key, Client sender, string text)
    {
        List<Client> list;
        lock (sync) list = members.TryGetValue(key, out var found) ? found.Where(c => c != sender).ToList() : [];
        foreach (var member in list) await member.SendAsync(text);
    }

    private static async Task<string?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[4096];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
        }
    }

    /// <summary>The frame's JSON; a frame that is not JSON reads as an undefined element.</summary>
    private static JsonElement Parse(string frame)
    {
        try
        {
            using var doc = JsonDocument.Parse(frame);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
