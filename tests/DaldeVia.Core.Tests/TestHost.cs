using System.Runtime.CompilerServices;
using DaldeVia.Core.Core;
using DaldeVia.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaldeVia.Core.Tests;

/// <summary>
/// The app as it joins itself: one API stand-in started in-process, and ServiceLocator.Init
/// pointed at it, shared by every test (the Core's singletons are process-wide).
/// </summary>
public static class TestHost
{
    /// <summary>
    /// Lazy starts one server per process on first use of Server. Port 0 picks a free port. Tests
    /// run serially because this server and the Core's singletons are shared.
    /// </summary>
    private static readonly Lazy<StandInServer> _server = new(() =>
    {
        var server = StandInServer.Create(0);
        server.App.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("DALDEVIA_GOOGLE_AUTHORIZE_URL", server.RootUrl + "/google/authorize");
        Environment.SetEnvironmentVariable("DALDEVIA_GOOGLE_TOKEN_URL", server.RootUrl + "/google/token");
        ServiceLocator.Init(server.BaseUrl, "standin-client-id");
        return server;
    });

    public static StandInServer Server => _server.Value;

    /// <summary>Keeps the Core's files (token, preferences, caches) in a folder of this run.</summary>
    [ModuleInitializer]
    internal static void IsolateLocalData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "daldevia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", dir);
    }

    /// <summary>The code the stand-in last "mailed" to <paramref name="email"/>.</summary>
    public static string LastMailed(string email)
    {
        lock (Server.Store)
            return Server.Store.Outbox.Last(l => l.Contains(email.Trim(), StringComparison.OrdinalIgnoreCase)).Split(' ').Last();
    }

    /// <summary>Waits for a condition set by fire-and-forget work (e.g. RootViewModel's startup decision).</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 10_000)
    {
        // Polls every 20 ms and throws TimeoutException after the deadline (10 s by default)
        // instead of hanging the run.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached");
            await Task.Delay(20);
        }
    }
}
