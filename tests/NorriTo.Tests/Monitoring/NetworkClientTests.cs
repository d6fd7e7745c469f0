using NorriTo.Monitoring;

namespace NorriTo.Tests.Monitoring;

public class NetworkClientTests
{
    /// <summary>
    /// Every wait is bounded, so a stuck client fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A 50 ms backoff and a 100 ms poll keep reconnects and polls within the test's patience.
    /// </summary>
    private static NetworkClientOptions Options(string baseUrl, string? consulate = "madrid", string serviceId = "4996",
        string app = "1.0.0") => new(baseUrl, serviceId, consulate, app)
    {
        Backoff = (_, _) => TimeSpan.FromMilliseconds(50),
        PollIntervalOverride = TimeSpan.FromMilliseconds(100),
    };

    /// <summary>
    /// Subscribe before Start so an early state change is not missed. TrySetResult ignores later
    /// matches.
    /// </summary>
    private static Task WhenState(NetworkClient client, Func<NetworkConnectionState, int, bool> condition)
    {
        // Continuations run asynchronously, so awaiting code never runs inside the client's event
        // raise.
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.StateChanged += (state, peers) =>
        {
            if (condition(state, peers)) reached.TrySetResult();
        };
        return reached.Task.WaitAsync(Patience);
    }

    [Fact]
    public async Task ClientsOfOneServiceSeeEachOtherAndAFindWakesTheOther()
    {
        await using var server = await StandIn.StartAsync();
        using var http = new HttpClient();
        await using var first = new NetworkClient(Options(server.BaseUrl), http);
        await using var second = new NetworkClient(Options(server.BaseUrl), http);
        var firstSeesTwo = WhenState(first, (state, peers) => state == NetworkConnectionState.Online && peers == 2);
        var secondSeesTwo = WhenState(second, (state, peers) => state == NetworkConnectionState.Online && peers == 2);
        var woken = new TaskCompletionSource<NetworkWake>(TaskCreationOptions.RunContinuationsAsynchronously);
        second.WakeReceived += wake => woken.TrySetResult(wake);

        // SendFound returns false before the client has started.
        Assert.False(first.SendFound(DateTime.UtcNow));
        first.Start();
        second.Start();
        await Task.WhenAll(firstSeesTwo, secondSeesTwo);

        // The 250 ms part checks that FoundAtUtc keeps sub-second precision end to end.
        var foundAt = new DateTime(2026, 12, 13, 10, 0, 0, 250, DateTimeKind.Utc);
        Assert.True(first.SendFound(foundAt));
        var wake = await woken.Task.WaitAsync(Patience);

        Assert.Equal(foundAt, wake.FoundAtUtc);
        Assert.True(wake.ExpiresAtUtc > foundAt);
        // The sender counts itself among the two peers.
        Assert.Equal(2, first.Peers);
    }

    [Fact]
    public async Task ARefusedUpgradeOrAFallbackCloseCodeEndsTheClient()
    {
        await using var server = await StandIn.StartAsync();
        using var http = new HttpClient();
        // No service id: the stand-in refuses the upgrade with 400. No app version: it takes the
        // connection, then closes it with 4400 because the hello is not valid.
        foreach (var options in new[] { Options(server.BaseUrl, serviceId: ""), Options(server.BaseUrl, app: "") })
        {
            await using var client = new NetworkClient(options, http);
            var fellBack = new TaskCompletionSource<NetworkFallbackReason>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.FellBack += reason => fellBack.TrySetResult(reason);

            client.Start();

            // Both refusals map to InvalidRequest and stop the client rather than sending it into
            // reconnects.
            Assert.Equal(NetworkFallbackReason.InvalidRequest, await fellBack.Task.WaitAsync(Patience));
            Assert.Equal(NetworkConnectionState.Stopped, client.State);
        }
    }

    [Fact]
    public async Task WhenTheWebSocketKeepsFailingTheClientPollsAndRaisesEachEpisodeOnce()
    {
        await using var server = await StandIn.StartAsync();
        using var http = new HttpClient();
        // The finder and the poller share a service id and have no consulate, so they are in one
        // group.
        await using var finder = new NetworkClient(Options(server.BaseUrl, consulate: null), http);
        var finderOnline = WhenState(finder, (state, _) => state == NetworkConnectionState.Online);
        finder.Start();
        await finderOnline;
        // This find opens the episode the poller must pick up later through polling.
        Assert.True(finder.SendFound(DateTime.UtcNow));

        // Under /nows the stand-in answers the WebSocket with 503, so the client falls to polling.
        await using var poller = new NetworkClient(
            Options(server.BaseUrl + "/nows", consulate: null) with { PollAfterFailures = 2 }, http);
        // With PollAfterFailures at 2, two failed upgrades switch the client to polling.
        var polling = WhenState(poller, (state, _) => state == NetworkConnectionState.Polling);
        var wakes = new List<NetworkWake>();
        var woken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        poller.WakeReceived += wake =>
        {
            // The handler may run on another thread, so the list is locked.
            lock (wakes) wakes.Add(wake);
            woken.TrySetResult();
        };

        poller.Start();
        await polling;
        await woken.Task.WaitAsync(Patience);
        // Several more polls answer with the same episode.
        await Task.Delay(500);

        // Repeated polls with the same episode must raise only one wake.
        Assert.Single(wakes);
        Assert.Equal(NetworkConnectionState.Polling, poller.State);
        // Exactly two upgrade attempts: once polling, the client makes no further WebSocket
        // attempts in this window.
        Assert.Equal(2, server.Log.Count(line => line.StartsWith("GET /nows/v1/ws")));
        await poller.StopAsync();
        Assert.Equal(NetworkConnectionState.Stopped, poller.State);
    }

    [Fact]
    public async Task StatusComesFromTheServiceAndStopEndsTheLink()
    {
        await using var server = await StandIn.StartAsync();
        using var http = new HttpClient();
        var client = new NetworkClient(Options(server.BaseUrl), http);
        var online = WhenState(client, (state, _) => state == NetworkConnectionState.Online);
        client.Start();
        await online;

        var status = await NetworkClient.GetStatusAsync(http, server.BaseUrl);
        await client.StopAsync();

        // Status is read over plain HTTP while the link is open.
        Assert.Equal(new NetworkServerInfo(1), status);
        Assert.Equal(NetworkConnectionState.Stopped, client.State);
        // An unreachable service gives null rather than an exception.
        Assert.Null(await NetworkClient.GetStatusAsync(http, StandIn.ClosedPortUrl()));
    }
}
