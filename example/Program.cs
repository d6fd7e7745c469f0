// The library's example: classify a portal page, plan the next check, and keep the live link with
// the monitoring service (the stand-in in stubs/MonitorService) long enough to report a find.
// Usage: dotnet run --project example -- <monitoring service URL, e.g. http://127.0.0.1:5080>
using NorriTo.Monitoring;

var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";

var page = new MonitorSnapshot("prenotami.esteri.it", "/Services/Booking/4996",
    HasBookingForm: true, HasLoginFields: false, HasChallenge: false, LoggedIn: true);
var pageClass = MonitorClassifier.Classify(page);
var action = MonitorDecider.Decide(pageClass, sessionAge: TimeSpan.FromMinutes(5), justReLoggedIn: false);
Console.WriteLine($"page {page.Host}{page.Path}: {pageClass} -> {action}");

var scheduler = new LocalMonitorScheduler(
    MonitorPolicy.Normalize(TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), allowReLogin: true));
Console.WriteLine($"next check in {scheduler.NextDelay(consecutiveFailures: 0):hh\\:mm\\:ss}");

using var http = new HttpClient();
await using var client = new NetworkClient(new NetworkClientOptions(baseUrl, "4996", "madrid", "1.0.0"), http);
var online = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
client.StateChanged += (state, peers) =>
{
    Console.WriteLine($"link: {state}, peers: {peers}");
    if (state == NetworkConnectionState.Online) online.TrySetResult();
};
client.FellBack += reason => Console.WriteLine($"fell back to local monitoring: {reason}");
client.Start();

if (await Task.WhenAny(online.Task, Task.Delay(TimeSpan.FromSeconds(15))) != online.Task)
{
    Console.WriteLine($"the monitoring service at {baseUrl} did not answer");
    await client.StopAsync();
    return 1;
}

Console.WriteLine($"found sent: {client.SendFound(DateTime.UtcNow)}");
await client.StopAsync();
return 0;
