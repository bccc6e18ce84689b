using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Local;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Data.Repository;

namespace DaldeVia.Core.Domain.Notifications;

/// <summary>
/// Polls the notifications repository on a timer while the user has a live
/// session, shows a toast for every unread notification whose id lies above
/// PreferencesStore.LastNotifiedIdAsync, and raises <see cref="InAppArrived"/>
/// for the newest of them.
/// </summary>
public sealed class NotificationPoller : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);

    private readonly NotificationsRepository _repo;
    private readonly PreferencesStore _prefs;
    private readonly TokenStore _tokenStore;
    private readonly Action<AppNotification> _showToast;

    private CancellationTokenSource? _cts;

    public static event Action<AppNotification>? InAppArrived;

    /// <param name="showToast">Raises the notification toast for one new row.</param>
    public NotificationPoller(NotificationsRepository repo, PreferencesStore prefs, TokenStore tokenStore, Action<AppNotification> showToast)
    {
        _repo = repo;
        _prefs = prefs;
        _tokenStore = tokenStore;
        _showToast = showToast;
    }

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        _ = RunAsync(_cts.Token);
        ApexLog.D("NotificationPoller", $"started (every {PollInterval.TotalMinutes} min)");
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        ApexLog.D("NotificationPoller", "stopped");
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await PollOnceAsync(ct).ConfigureAwait(false);
            try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_tokenStore.ReadToken()))
        {
            ApexLog.D("NotificationPoller", "poll skipped: no session");
            return;
        }
        try
        {
            var all = await _repo.FetchAsync().ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            var lastNotifiedId = await _prefs.LastNotifiedIdAsync().ConfigureAwait(false);
            ApexLog.D("NotificationPoller", $"poll ok: {all.Count} notification(s), lastNotifiedId={lastNotifiedId}");
            var newRows = all
                .Where(n => n.Id > lastNotifiedId && !n.IsRead)
                .OrderBy(n => n.Id)
                .ToList();
            if (newRows.Count == 0) return;

            ApexLog.D("NotificationPoller", $"{newRows.Count} new notification(s) to show");
            foreach (var n in newRows)
            {
                if (ct.IsCancellationRequested) return;
                try
                {
                    _showToast(n);
                    ApexLog.D("NotificationPoller", $"toast shown for notification id={n.Id}");
                }
                catch (Exception ex)
                {
                    ApexLog.W("NotificationPoller", $"could not show toast for id={n.Id}: {ex.Message}");
                }
            }

            try
            {
                InAppArrived?.Invoke(newRows[^1]);
            }
            catch (Exception ex)
            {
                ApexLog.W("NotificationPoller", "in-app card failed: " + ex.Message);
            }

            var highest = newRows[^1].Id;
            await _prefs.SetLastNotifiedIdAsync(highest).ConfigureAwait(false);
            ApexLog.D("NotificationPoller", $"lastNotifiedId advanced to {highest}");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ApexLog.W("NotificationPoller", $"poll failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Dispose() => Stop();
}
