using System.Text.Json;
using DaldeVia.App.Services;
using DaldeVia.App.Views;
using DaldeVia.Core.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace DaldeVia.App;

/// <summary>
/// The app's start: reads appsettings.json beside the executable (ApiBaseUrl, GoogleClientId),
/// wires the Core, registers toasts and the notification poller, then opens the main window.
/// </summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // appsettings.json must sit beside the executable. A missing file or bad JSON throws here,
        // before any window opens. ApiBaseUrl is required, since GetProperty throws when it is
        // absent. A missing GoogleClientId becomes "".
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        var apiBaseUrl = settings.RootElement.GetProperty("ApiBaseUrl").GetString()!;
        var googleClientId = settings.RootElement.TryGetProperty("GoogleClientId", out var id) ? id.GetString() ?? "" : "";

        ServiceLocator.Init(apiBaseUrl, googleClientId);
        var ui = DispatcherQueue.GetForCurrentThread();
        // The dispatcher is captured on the launch thread so later calls from other threads run on
        // the UI thread. The TryEnqueue result is dropped, so an action that cannot be queued is
        // lost without notice.
        ServiceLocator.UiThreadMarshaller = action => ui.TryEnqueue(() => action());
        ToastPresenter.EnsureRegistered();
        ServiceLocator.InitNotificationPoller(ToastPresenter.Show);
        // RootViewModel starts the poller only on a new sign-in; a signed-in launch starts it here.
        if (ServiceLocator.TokenStore.ReadToken() != null) ServiceLocator.NotificationPoller!.Start();

        _window = new MainWindow();
        _window.Activate();
    }
}
