using System.Net.Http;
using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;

namespace DaldeVia.Core.Core;

/// <summary>
/// Connectivity verdict, three-valued rather than a boolean. The settings screen needs to tell the
/// user which of the two failure modes they are looking at, because the right action differs:
/// <see cref="Offline"/> means nothing connectivity-wise, <see cref="BackendUnreachable"/> means the
/// link IS up but the DaldeVia API specifically is not answering.
/// </summary>
public enum Connectivity { Offline, BackendUnreachable, Online }

/// <summary>
/// Windows version of the original connectivity component. Uses NetworkInformation connection
/// profiles for the cheap local-link check, and a backend HEAD probe when internet access is
/// only constrained.
/// </summary>
public sealed class NetworkMonitor : IDisposable
{
    /// <summary>
    /// Each status event pushes the timer 2 s further out, so a burst of events ends in one
    /// evaluation 2 s after the last one.
    /// </summary>
    private const int DebounceMs = 2000;
    private const int ProbeTimeoutMs = 4000;

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMilliseconds(ProbeTimeoutMs) };
    private readonly string _apiBaseUrl;
    private readonly object _gate = new();
    private readonly Timer _debounceTimer;
    private int _evaluation;

    public Connectivity Current { get; private set; }
    public event Action<Connectivity>? ConnectivityChanged;

    public NetworkMonitor(string apiBaseUrl)
    {
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        // The timer is created disarmed. Only OnNetworkStatusChanged arms it, as a one-shot.
        _debounceTimer = new Timer(_ => _ = EvaluateAsync(), null, Timeout.Infinite, Timeout.Infinite);
        NetworkInformation.NetworkStatusChanged += OnNetworkStatusChanged;
        // Initial evaluation — no need to wait for the first change event.
        _ = EvaluateAsync();
    }

    private void OnNetworkStatusChanged(object? sender)
    {
        lock (_gate)
        {
            _debounceTimer.Change(DebounceMs, Timeout.Infinite);
        }
    }

    private async Task EvaluateAsync()
    {
        // The constructor's evaluation and timer evaluations can overlap. This sequence number
        // picks the newest one at the check below.
        int evaluation = Interlocked.Increment(ref _evaluation);
        // The VPN's own tunnel adapter is skipped so it does not count as connectivity.
        var local = GetBestNonTunnelConnectivityLevel();
        Connectivity next;
        // Null means no profile remained after tunnel adapters were skipped.
        if (local is null or
            NetworkConnectivityLevel.None or
            NetworkConnectivityLevel.LocalAccess)
        {
            next = Connectivity.Offline;
        }
        else if (local == NetworkConnectivityLevel.InternetAccess)
        {
            next = Connectivity.Online;
        }
        else
        {
            // Only the remaining level, ConstrainedInternetAccess, reaches the backend probe.
            next = await ProbeBackendAsync().ConfigureAwait(false)
                ? Connectivity.Online
                : Connectivity.BackendUnreachable;
        }

        // A newer evaluation's verdict stands over this one's, however late its probe comes back.
        lock (_gate)
        {
            // The event fires only on a change. It runs inside the lock, possibly on a thread-pool
            // thread, so handlers must marshal to the UI themselves.
            if (evaluation != _evaluation || next == Current) return;
            Current = next;
            ApexLog.D(nameof(NetworkMonitor), $"connectivity -> {next}");
            ConnectivityChanged?.Invoke(next);
        }
    }

    private static NetworkConnectivityLevel? GetBestNonTunnelConnectivityLevel()
    {
        // Format "B" gives the braced GUID form used to match these interface ids, compared
        // ignoring case.
        var descriptions = NetworkInterface.GetAllNetworkInterfaces()
            .ToDictionary(ni => ni.Id, ni => ni.Description, StringComparer.OrdinalIgnoreCase);
        NetworkConnectivityLevel? best = null;
        foreach (var profile in NetworkInformation.GetConnectionProfiles())
        {
            var id = profile.NetworkAdapter?.NetworkAdapterId.ToString("B");
            // An adapter with no matching interface gets an empty description and is counted.
            var description = id is not null && descriptions.TryGetValue(id, out var found) ? found : "";
            if (description.Contains("DaldeVia", StringComparison.OrdinalIgnoreCase)) continue;
            var level = profile.GetNetworkConnectivityLevel();
            // The levels ascend from None to InternetAccess, so the most connected profile wins.
            if (best is null || level > best) best = level;
        }
        return best;
    }

    private async Task<bool> ProbeBackendAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(ProbeTimeoutMs);
            using var request = new HttpRequestMessage(HttpMethod.Head, _apiBaseUrl + "/health");
            // Connectivity checks must use a fresh request.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var resp = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            ApexLog.D(nameof(NetworkMonitor), "backend probe failed: " + ex.GetType().Name);
            return false;
        }
    }

    public void Dispose()
    {
        // Unsubscribing before disposing the timer stops a late status event from arming a
        // disposed timer.
        NetworkInformation.NetworkStatusChanged -= OnNetworkStatusChanged;
        _debounceTimer.Dispose();
        _http.Dispose();
    }
}
