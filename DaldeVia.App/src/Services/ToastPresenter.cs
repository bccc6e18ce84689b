/*
 * Keeps the app registered with the Windows App SDK notification manager and shows toasts while
 * registered. A static flag records registration: it changes only after Register or Unregister
 * returns without throwing. A failed attempt is logged and leaves the flag unchanged, so a later
 * call retries. Show does nothing until registration has succeeded.
 */
using System;
using DaldeVia.Core.Core;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace DaldeVia.App.Services;

public static class ToastPresenter
{
    /// <summary>
    /// Shared by all three methods, so Show depends on EnsureRegistered having run first.
    /// </summary>
    private static bool _registered;

    public static void EnsureRegistered()
    {
        if (_registered) return;
        try
        {
            AppNotificationManager.Default.Register();
            // Set only after Register returns, so a throwing call leaves the flag false.
            _registered = true;
            ApexLog.D("ToastPresenter", "notification manager registered");
        }
        catch (Exception ex)
        {
            ApexLog.W("ToastPresenter", "could not register notification manager: " + ex.Message);
        }
    }

    public static void Unregister()
    {
        if (!_registered) return;
        try
        {
            AppNotificationManager.Default.Unregister();
            _registered = false;
            ApexLog.D("ToastPresenter", "notification manager unregistered");
        }
        catch (Exception ex)
        {
            ApexLog.W("ToastPresenter", "could not unregister notification manager: " + ex.Message);
        }
    }

    public static void Show(DaldeVia.Core.Data.Model.AppNotification notification)
    {
        // Toasts requested before registration are logged and dropped, not queued.
        if (!_registered)
        {
            ApexLog.W("ToastPresenter", $"skipping toast for id={notification.Id}: manager not registered");
            return;
        }
        // A null, empty or whitespace title falls back to fixed text; the body line is added only
        // when it has visible characters.
        var builder = new AppNotificationBuilder()
            .AddText(string.IsNullOrWhiteSpace(notification.Title) ? "FendeNix" : notification.Title);
        if (!string.IsNullOrWhiteSpace(notification.Body))
            builder.AddText(notification.Body!);
        AppNotificationManager.Default.Show(builder.BuildNotification());
    }
}
