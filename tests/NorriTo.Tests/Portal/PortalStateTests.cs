using System.Diagnostics;
using System.Text.Json;
using NorriTo.Portal;

namespace NorriTo.Tests.Portal;

public class PortalStateTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void AFollowupConsentWaitsTwoWeeksAndACelebrationIsRememberedAcrossRuns()
    {
        using var dir = new TempDir();
        var outbox = new FollowupConsentOutbox(dir.File("followup.json"));
        outbox.Queue("it-IT", Now);

        // The consent waits up to 14 days inclusive; one second later it is no longer pending.
        Assert.Equal("it-IT", outbox.PendingLanguage(Now.AddDays(14)));
        Assert.Null(outbox.PendingLanguage(Now.AddDays(14).AddSeconds(1)));
        // Before the queue time nothing is pending either.
        Assert.Null(outbox.PendingLanguage(Now.AddMinutes(-1)));
        outbox.Clear();
        // A second Clear on an empty outbox does not throw.
        outbox.Clear();
        Assert.Null(outbox.Pending(Now));

        new CelebrationLedger(dir.File("celebration.json")).MarkCelebrated("AB-12");
        var ledger = new CelebrationLedger(dir.File("celebration.json"));
        Assert.True(ledger.WasCelebrated("AB-12"));
        Assert.False(ledger.WasCelebrated("AB-13"));
        // The booking id is not written to the ledger file in readable form.
        Assert.DoesNotContain("AB-12", File.ReadAllText(dir.File("celebration.json")));
    }

    [Fact]
    public async Task RequestsArePacedAndPairedWithTheirAnswers()
    {
        var pacer = new RequestPacer();
        var clock = Stopwatch.StartNew();
        await pacer.WaitAsync(0.2);
        var first = clock.Elapsed;
        await pacer.WaitAsync(0.2);
        // The first wait returns at once and the second waits about the 0.2 s interval.
        Assert.True(first < TimeSpan.FromMilliseconds(100));
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(190));

        var requests = new AssistantRequests();
        var (id, answer) = requests.Begin();
        Assert.True(requests.HasPending);
        Assert.True(requests.TryComplete(id, "first"));
        // Only the first answer for an id is taken; later and unknown ids are refused.
        Assert.False(requests.TryComplete(id, "second"));
        Assert.False(requests.TryComplete("unknown", "x"));
        Assert.Equal("first", await answer);
        requests.End(id);
        Assert.False(requests.HasPending);

        // A JSON text encoded once more as a JSON string is unwrapped once; plain JSON passes
        // through unchanged.
        var encoded = JsonSerializer.Serialize(JsonSerializer.Serialize("""{"a":1}"""));
        Assert.Equal("""{"a":1}""", ScriptJson.Unwrap(encoded));
        Assert.Equal("""{"a":1}""", ScriptJson.Unwrap("""{"a":1}"""));
        // A whitespace-only string and one that does not parse come back as they were.
        Assert.Equal("\"  \"", ScriptJson.Unwrap("\"  \""));
        Assert.Equal("\"broken", ScriptJson.Unwrap("\"broken"));
    }
}
