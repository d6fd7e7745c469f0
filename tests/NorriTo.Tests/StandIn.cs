using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using MonitorStandIn;

namespace NorriTo.Tests;

/// <summary>The stand-in service from stubs/, started on a free loopback port for one test.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication app;

    private StandIn(WebApplication app, ConcurrentQueue<string> log)
    {
        this.app = app;
        Log = log;
        BaseUrl = app.Urls.Single();
    }

    public string BaseUrl { get; }

    /// <summary>The lines the stand-in printed.</summary>
    public ConcurrentQueue<string> Log { get; }

    public static async Task<StandIn> StartAsync()
    {
        var log = new ConcurrentQueue<string>();
        var app = StandInServer.Build(IPAddress.Loopback, 0, log.Enqueue);
        await app.StartAsync();
        return new StandIn(app, log);
    }

    /// <summary>An address on this machine where nothing listens.</summary>
    public static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
