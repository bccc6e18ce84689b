using DaldeVia.Core.Data.Local;
using DaldeVia.Core.Data.Remote;
using DaldeVia.Core.Data.Repository;
using DaldeVia.Core.Domain;
using DaldeVia.Core.Domain.ApexCore;
using DaldeVia.Core.Domain.Auth;
using DaldeVia.Core.Domain.Ikev2;
using DaldeVia.Core.Domain.Hysteria2;
using DaldeVia.Core.Domain.Shadowsocks;
using DaldeVia.Core.Domain.WireGuard;
using DaldeVia.Core.Domain.Xray;
using DaldeVia.Core.Domain.Notifications;

namespace DaldeVia.Core.Core;

/// <summary>
/// App-level singleton wiring. Manually-wired dependency graph
/// kept as a static class instead of a DI container.
/// Initialise once on startup.
/// </summary>
public static class ServiceLocator
{
    /// <summary>
    /// These stay null until Init runs, despite the non-nullable types.
    /// </summary>
    public static TokenStore TokenStore { get; private set; } = null!;
    public static PreferencesStore PreferencesStore { get; private set; } = null!;
    public static DeviceInfo DeviceInfo { get; private set; } = null!;

    public static ApiCall ApiClient { get; private set; } = null!;
    public static ApexApiService Api { get; private set; } = null!;

    public static AuthRepository AuthRepository { get; private set; } = null!;
    public static ProfileRepository ProfileRepository { get; private set; } = null!;
    public static BootstrapRepository BootstrapRepository { get; private set; } = null!;
    public static ServerRepository ServerRepository { get; private set; } = null!;
    public static VpnRepository VpnRepository { get; private set; } = null!;
    public static WalletRepository WalletRepository { get; private set; } = null!;
    public static BillingRepository BillingRepository { get; private set; } = null!;
    public static DedicatedIpRepository DedicatedIpRepository { get; private set; } = null!;
    public static ConnectionHistoryRepository ConnectionHistoryRepository { get; private set; } = null!;
    public static DnsFilteringRepository DnsFilteringRepository { get; private set; } = null!;
    public static TrustedNetworkRepository TrustedNetworkRepository { get; private set; } = null!;
    public static DevicesRepository DevicesRepository { get; private set; } = null!;
    public static NotificationsRepository NotificationsRepository { get; private set; } = null!;
    public static SettingsRepository SettingsRepository { get; private set; } = null!;
    public static AccountRepository AccountRepository { get; private set; } = null!;
    public static PlansRepository PlansRepository { get; private set; } = null!;
    public static PersonalServerRepository PersonalServerRepository { get; private set; } = null!;
    public static SupportRepository SupportRepository { get; private set; } = null!;

    public static TunnelRegistry Tunnels { get; private set; } = null!;
    public static NetworkMonitor NetworkMonitor { get; private set; } = null!;
    /// <summary>
    /// Google sign-in service, or null when no client id is configured.
    /// </summary>
    public static GoogleOAuthService? GoogleOAuth { get; private set; }

    /// <summary>Owns the foreground notification-poll cadence.</summary>
    public static NotificationPoller? NotificationPoller { get; private set; }

    /// <summary>
    /// Creates the shared <see cref="NotificationPoller"/> with the given toast callback.
    /// </summary>
    public static NotificationPoller InitNotificationPoller(
        Action<Data.Model.AppNotification>? showToast)
    {
        // Each call creates a new poller and overwrites the property. It reads the repositories
        // and stores, so Init must come first.
        NotificationPoller = new NotificationPoller(
            NotificationsRepository, PreferencesStore, TokenStore, showToast);
        return NotificationPoller;
    }

    /// <summary>
    /// Monotonically-increasing account epoch. Incremented every time the active
    /// account changes via <see cref="TokenStore.OnAccountChanged"/>. UI screens capture
    /// the epoch when they start an async load and compare it after the await, so a
    /// response that returns after a logout/login is silently discarded instead of
    /// repainting the new sign-in session with the previous account's data.
    /// </summary>
    public static int AccountEpoch { get; private set; }
    /// <summary>
    /// Raised on the UI thread only when UiThreadMarshaller is set.
    /// </summary>
    public static event Action<int>? AccountEpochChanged;

    /// <summary>
    /// Optional hook used to raise <see cref="AccountEpochChanged"/> on the UI thread.
    /// </summary>
    public static Action<Action>? UiThreadMarshaller { get; set; }

    private static bool _initialized;

    public static void Init(string apiBaseUrl, string googleClientId = "")
    {
        // Later calls return with no effect, even with a different apiBaseUrl or client id.
        if (_initialized) return;
        _initialized = true;

        // The stores come first because ApiCall, DeviceInfo and several repositories take them.
        TokenStore = TokenStore.Instance;
        PreferencesStore = PreferencesStore.Instance;
        DeviceInfo = new DeviceInfo(PreferencesStore);

        ApiClient = ApiCall.Create(apiBaseUrl, TokenStore);
        Api = new ApexApiService(ApiClient);

        AuthRepository = new AuthRepository(Api, TokenStore, DeviceInfo);
        ProfileRepository = new ProfileRepository(Api);
        ServerRepository = new ServerRepository(Api);
        VpnRepository = new VpnRepository(Api, DeviceInfo);
        WalletRepository = new WalletRepository(Api);
        BillingRepository = new BillingRepository(Api);
        DedicatedIpRepository = new DedicatedIpRepository(Api);
        ConnectionHistoryRepository = new ConnectionHistoryRepository(Api);
        DnsFilteringRepository = new DnsFilteringRepository(Api);
        TrustedNetworkRepository = new TrustedNetworkRepository(Api);
        DevicesRepository = new DevicesRepository(Api, DeviceInfo);
        NotificationsRepository = new NotificationsRepository(Api);
        SettingsRepository = new SettingsRepository(Api);
        // BootstrapRepository is built after the Profile, Server and Settings repositories it
        // depends on.
        BootstrapRepository = new BootstrapRepository(Api, ProfileRepository, ServerRepository, SettingsRepository);
        AccountRepository = new AccountRepository(Api, TokenStore);
        PlansRepository = new PlansRepository(Api);
        PersonalServerRepository = new PersonalServerRepository(Api);
        SupportRepository = new SupportRepository(Api);

        Tunnels = new TunnelRegistry();
        Tunnels.Register(new WireGuardTunnelController());
        Tunnels.Register(new ShadowsocksTunnelController());
        Tunnels.Register(new ApexCoreTunnelController());
        Tunnels.Register(new XrayTunnelController());
        Tunnels.Register(new Ikev2TunnelController());
        Tunnels.Register(new Hysteria2TunnelController());
        // The monitor starts evaluating as soon as it is constructed, probing the same base URL as
        // the API.
        NetworkMonitor = new NetworkMonitor(apiBaseUrl);

        // An empty or whitespace client id leaves Google sign-in null.
        GoogleOAuth = string.IsNullOrWhiteSpace(googleClientId)
            ? null
            : new GoogleOAuthService(googleClientId);

        // This is an assignment, not a subscription, so it replaces any earlier handler on
        // TokenStore.
        TokenStore.OnAccountChanged = () =>
        {
            // Wipe in-memory caches for the old account FIRST so any
            // coroutine that resumes between the epoch bump and the UI repaint
            // can't accidentally pick up data tagged for a different account.
            try { BootstrapRepository.InvalidateAll(); }
            catch (Exception ex) { ApexLog.W("ServiceLocator", $"cache clear failed: {ex.Message}"); }

            // Bump the epoch and announce on the UI thread so
            // screens observing it can repaint cleanly.
            AccountEpoch++;
            // The epoch is copied so the marshalled callback reports this change's value. Two
            // quick changes deliver 1 then 2, not 2 twice.
            var epoch = AccountEpoch;
            // The marshaller is read once, so the null check and the call see the same delegate.
            var marshaler = UiThreadMarshaller;
            if (marshaler != null)
                marshaler(() => AccountEpochChanged?.Invoke(epoch));
            else
                AccountEpochChanged?.Invoke(epoch);

            ApexLog.D("ServiceLocator", $"account changed -- caches cleared, epoch bumped");
        };
    }
}
