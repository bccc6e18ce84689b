using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Data.Remote;
using DaldeVia.Core.Data.Repository;
using DaldeVia.Core.Domain;

namespace DaldeVia.Core.UI;

/// <summary>Orchestrates the home screen, mirroring BaseDashboardActivity on all three
/// platforms: load, connect, disconnect, reconnect and the health-check timer.</summary>
public sealed class DashboardViewModel : BaseViewModel
{
    private readonly ProfileRepository _profileRepo;
    private readonly ServerRepository _serverRepo;
    private readonly VpnRepository _vpnRepo;
    private readonly PersonalServerRepository _personalServerRepo;
    private readonly BootstrapRepository _bootstrapRepo;
    private readonly SettingsRepository _settingsRepo;
    private readonly TunnelRegistry _tunnels;

    private string? _currentSessionId;
    private CancellationTokenSource? _timerCts;
    private ITunnelController? _activeTunnel;
    private VpnServer? _activeServer;
    private string? _activeProtocol;
    private bool _reconnecting;

    /// <summary>True while the kill switch holds the firewall default-block — on Windows
    /// the whole user-level WFP engine goes with us if we crash, so the desktop path keeps
    /// its own in-process record of whether we engaged it.</summary>
    private bool _killSwitchEngaged;

    /// <summary>Account epoch the current server list was loaded for; -1 until the first load.</summary>
    private int _loadedAtEpoch = -1;

    public DashboardViewModel(ProfileRepository? profileRepo = null, ServerRepository? serverRepo = null,
        VpnRepository? vpnRepo = null, PersonalServerRepository? personalServerRepo = null,
        BootstrapRepository? bootstrapRepo = null, SettingsRepository? settingsRepo = null,
        TunnelRegistry? tunnels = null)
    {
        // Each dependency is optional. A passed instance replaces the locator's, and null falls
        // back to it.
        _profileRepo = profileRepo ?? ServiceLocator.ProfileRepository;
        _serverRepo = serverRepo ?? ServiceLocator.ServerRepository;
        _vpnRepo = vpnRepo ?? ServiceLocator.VpnRepository;
        _personalServerRepo = personalServerRepo ?? ServiceLocator.PersonalServerRepository;
        _bootstrapRepo = bootstrapRepo ?? ServiceLocator.BootstrapRepository;
        _settingsRepo = settingsRepo ?? ServiceLocator.SettingsRepository;
        _tunnels = tunnels ?? ServiceLocator.Tunnels;
        // Re-arm when the account changes: Root recreates its child pages on a new login
        // session, and the singleton's stale-epoch guard would otherwise skip LoadAsync
        // forever — the freshly created page would sit on "Can't load servers" (User020).
        ServiceLocator.AccountEpochChanged += OnAccountEpochChanged;
    }

    private UserProfile? _profile;
    public UserProfile? Profile { get => _profile; private set => SetProperty(ref _profile, value); }

    private bool _isLoadingServers;
    /// <summary>True while the home page's first (or a refresh) server fetch is running.</summary>
    public bool IsLoadingServers { get => _isLoadingServers; private set => SetProperty(ref _isLoadingServers, value); }

    private string? _serverLoadError;
    /// <summary>Set when the fetch failed; the page shows the message and a Retry button
    /// instead of staring at an empty list (User020).</summary>
    public string? ServerLoadError { get => _serverLoadError; private set => SetProperty(ref _serverLoadError, value); }

    private bool _freeTierBlocked;
    /// <summary>Account is on the free tier AND its 7-day intro trial has ended, so a
    /// connect would be refused server-side — the UI shows the plans screen before the
    /// toggle even fires (User016).</summary>
    public bool FreeTierBlocked { get => _freeTierBlocked; private set => SetProperty(ref _freeTierBlocked, value); }

    private bool _introTrialExpired;
    /// <summary>Split of <see cref="FreeTierBlocked"/> for the banner's copy: true only
    /// when the block comes from the trial ENDING (→ "your 7-day free trial has ended").
    /// A user who never had an intro — the trial config is off, or e.g. not recognised
    /// in an installed country — is blocked the same way but gets no claim that a trial
    /// ended (App014).</summary>
    public bool IntroTrialExpired { get => _introTrialExpired; private set => SetProperty(ref _introTrialExpired, value); }

    public ObservableCollection<VpnServer> Servers { get; } = new();

    private bool _showStreamingOnly;
    /// <summary>True while the home page is in Streaming Optimized mode — the loaded list
    /// is the dedicated <c>streaming=true</c> one, fetched lazily on first switch and
    /// remembered here for the session (mirrors the mobile apps' ViewModel flag).</summary>
    public bool ShowStreamingOnly { get => _showStreamingOnly; private set => SetProperty(ref _showStreamingOnly, value); }

    private bool _isShowingPersonalConfigs;
    /// <summary>True while the page shows the account's own configs instead — the two
    /// modes are mutually exclusive (entering one exits the other).</summary>
    public bool IsShowingPersonalConfigs { get => _isShowingPersonalConfigs; private set => SetProperty(ref _isShowingPersonalConfigs, value); }

    private bool _hasPersonalConfigs;
    /// <summary>Drives the toolbar chip's visibility; refreshed each time the page shows.</summary>
    public bool HasPersonalConfigs { get => _hasPersonalConfigs; private set => SetProperty(ref _hasPersonalConfigs, value); }

    private VpnServer? _selectedServer;
    public VpnServer? SelectedServer
    {
        get => _selectedServer;
        set => SetProperty(ref _selectedServer, value);
    }

    private string? _selectedProtocol;
    public string? SelectedProtocol
    {
        get => _selectedProtocol;
        set => SetProperty(ref _selectedProtocol, value);
    }

    private ConnectionState _connectionState = ConnectionState.DisconnectedState;
    public ConnectionState ConnectionState
    {
        get => _connectionState;
        // IsConnected and IsBusy derive from the state, so both are re-announced, but only when
        // the state actually changed.
        private set { if (SetProperty(ref _connectionState, value)) { OnPropertyChanged(nameof(IsConnected)); OnPropertyChanged(nameof(IsBusy)); } }
    }

    public bool IsConnected => ConnectionState is ConnectionState.Connected;
    /// <summary>
    /// RequestingAd counts as busy, so power taps are ignored while it lasts.
    /// </summary>
    public bool IsBusy => ConnectionState is ConnectionState.Connecting or ConnectionState.Disconnecting or ConnectionState.RequestingAd;

    private string? _lastErrorCode;
    public string? LastErrorCode { get => _lastErrorCode; private set => SetProperty(ref _lastErrorCode, value); }

    private string? _connectedIp;
    public string? ConnectedIp { get => _connectedIp; private set => SetProperty(ref _connectedIp, value); }

    private int _connectedSeconds;
    public int ConnectedSeconds
    {
        get => _connectedSeconds;
        private set { if (SetProperty(ref _connectedSeconds, value)) OnPropertyChanged(nameof(ConnectedTimeString)); }
    }

    /// <summary>HH:MM:SS, matching the connected time shown on the other platforms.</summary>
    public string ConnectedTimeString
    {
        get
        {
            // Integer division splits the seconds. For example, 3725 gives 1 h, 2 min, 5 s, shown
            // as "01:02:05". D2 is only a minimum width, so 100 hours or more prints three hour
            // digits (360000 gives "100:00:00").
            int h = ConnectedSeconds / 3600, m = (ConnectedSeconds % 3600) / 60, s = ConnectedSeconds % 60;
            return $"{h:D2}:{m:D2}:{s:D2}";
        }
    }

    private string? _statusMessage;
    public string? StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    /// <summary>Set when a server flagged `premium_only` was picked on a free account —
    /// the same ad-and-connect dialog the mobile app raises; both choices live on
    /// <see cref="PremiumNotice"/>.</summary>
    private PremiumNotice? _premiumNotice;
    public PremiumNotice? PremiumNotice
    {
        get => _premiumNotice;
        set => SetProperty(ref _premiumNotice, value);
    }

    private bool _orphanChecked;

    /// <summary>Closes the session a previous run left open (User021) — see
    /// <c>PreferencesStore.OpenSessionIdAsync</c> for why skipping this left the one connect
    /// slot taken forever. Best-effort, once per ViewModel instance, and skipped if a
    /// connect is already underway (then the prefs value belongs to this run).</summary>
    private async Task CloseOrphanedSessionAsync()
    {
        if (_orphanChecked) return;
        // Set before the first await, so a second LoadAsync started in the meantime skips the
        // sweep instead of closing the same session twice.
        _orphanChecked = true;
        try
        {
            var orphan = await ServiceLocator.PreferencesStore.OpenSessionIdAsync().ConfigureAwait(true);
            // When already connected, the stored id is this run's own session and must not be
            // closed.
            if (string.IsNullOrEmpty(orphan) || IsConnected) return;

            ApexLog.D("Dashboard", "closing a session left open by the previous run");
            try
            {
                // The previous run's byte counters are gone, so zeros and reason "unknown" are
                // reported.
                await _vpnRepo.DisconnectAsync(orphan, 0, 0, "unknown").ConfigureAwait(true);
            }
            finally
            {
                // Only clear the marker if it is still ours — a connect racing this sweep
                // may already have written its own (otherwise ITS crash would go unswept).
                if (await ServiceLocator.PreferencesStore.OpenSessionIdAsync().ConfigureAwait(true) == orphan)
                    await ServiceLocator.PreferencesStore.SetOpenSessionIdAsync(null).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            // Best effort: ServerCleanup's next sweep closes it server-side regardless.
            ApexLog.W("Dashboard", "closing the previous run's session failed (the server sweeps it later): " + ex.Message);
        }
    }

    public async Task LoadAsync(bool force = false)
    {
        // Not awaited, so the server list does not wait for the sweep. All of its work sits inside
        // its own try, so the discarded task does not fault.
        _ = CloseOrphanedSessionAsync();

        IsLoadingServers = true;
        ServerLoadError = null;
        try
        {
            // One round trip for profile + settings + servers + billing (BaseDashboardActivity's
            // getBootstrap at :243-249). The old five-call version raced them, so a transient
            // settings 401 routed the whole app back to login even with a valid token.
            var boot = await _bootstrapRepo.LoadAsync(streaming: ShowStreamingOnly, force: force).ConfigureAwait(true);

            Profile = boot.Profile;
            ApplyAdsConfig(boot.Ads, boot.Profile);

            // Logging rides the same one round trip — no settings fetch of its own any more.
            // Consent is fail-OFF: if this load failed, the safe default stands (User008 —
            // this line used to pair with an OK null the old server never sent).
            RemoteLogger.SetServerEnabled(boot.ClientLoggingEnabled);
            RemoteLogger.SetUserConsent(boot.Settings.SendDiagnostics);

            // The snooze persists a VERSION, applied now — read it BEFORE judging the
            // update, else an old snooze (keyed per version) is dead on first load and
            // every launch re-shows the same prompt.
            await LoadUpdateSnoozeAsync().ConfigureAwait(true);
            // Must follow LoadUpdateSnoozeAsync, because it compares against the
            // _dismissedUpdateVersion that call fills in.
            ApplyAppUpdate(boot.AppUpdate);

            // The list is cleared only after the bootstrap succeeded. A failed load keeps the
            // previous list alongside the error.
            Servers.Clear();
            foreach (var s in boot.Servers) Servers.Add(s);
            // Set before EnsureSelection, which reads it when choosing a protocol for a fresh
            // selection.
            _defaultProtocol = boot.Settings.DefaultProtocol;
            EnsureSelection();

            // Stamp the epoch this render belongs to, so the NEXT epoch change (logout /
            // account switch committing) re-arms a fresh load. Left uninitialised (-1), the
            // freshly created Root's DashboardPage construction silently dropped that event.
            _loadedAtEpoch = ServiceLocator.AccountEpoch;

            // Post-first-paint refresh: is there anything to switch to in My configs?
            _ = RefreshPersonalConfigFlagAsync();

            // AutoConnectPending is static, so auto-connect fires once per process across
            // view-model instances. It fires only after a load that got this far.
            if (AutoConnectPending)
            {
                // Cleared before the fire-and-forget call, so a reload while it runs cannot start
                // a second auto-connect.
                AutoConnectPending = false;
                _ = AutoConnectOnLaunchAsync(boot.Settings);
            }
        }
        catch (ApiUnauthorizedException)
        {
            // Session died even after the wrapper's refresh-and-retry inside bootstrap.
            // The headers service already fired; Root.OnAuthInvalidated routes back to login.
            ApexLog.D("Dashboard", "unauthorized during load -- root will route back to login");
        }
        catch (Exception ex)
        {
            // Precedence: the server's own message, then the HTTP status, then a generic
            // connectivity line for non-API failures.
            ServerLoadError = ex is ApiServerException api ? api.ServerMessage ?? $"Could not load servers ({api.Status})."
                                                            : "Could not load servers. Check your connection and try again.";
            ApexLog.E("Dashboard", "load failed", ex);
        }
        finally
        {
            // Cleared on every path. The unauthorized path leaves ServerLoadError null, since
            // routing to login replaces the page.
            IsLoadingServers = false;
        }
    }

    /// <summary>Ad-free + free-tier → connects blocked; show the plans screen instead
    /// of letting the user hit Connect and see a generic "request blocked" error.
    /// Paid+adfree → fine. <c>profile</c> may be null pre-bootstrap, which is fail-CLOSED:
    /// that's a guard layer, not the authority — the server refuses the connect itself.</summary>
    private void ApplyAdsConfig(AdsConfig ads, UserProfile? profile)
    {
        // NOT "actively in the free tier" (its active flag lingers after an upgrade).
        var freeTierUser = profile?.IsFreeTierUser ?? true;
        // A null profile counts as free tier. Free tier without an active intro trial is blocked;
        // free tier with an active trial is not; a paid profile is never blocked here.
        FreeTierBlocked = freeTierUser && !ads.IntroTrialActive;
        // The banner explains a block by the trial ENDING only when the block really
        // comes from that — mirrors the mobile apps (App014).
        IntroTrialExpired = FreeTierBlocked && ads.IntroTrialExpired;
    }

    private AppUpdateInfo? _availableUpdate;
    /// <summary>Shown on the dashboard when the backend has a newer release for Windows —
    /// null hides the banner (none yet, or this is already the latest).</summary>
    public AppUpdateInfo? AvailableUpdate { get => _availableUpdate; private set => SetProperty(ref _availableUpdate, value); }

    /// <summary>Release version the user snoozed; the banner stays hidden for it.</summary>
    private string? _dismissedUpdateVersion;

    /// <summary>The banner's snooze button: hide it for three days without opening the
    /// dialog (mirrors the mobile apps' ViewModel.snoozeUpdate). Persisted per VERSION so
    /// a release newer than the snoozed one still surfaces.</summary>
    public async Task SnoozeUpdateAsync()
    {
        // Read before the banner is cleared on the next line. With no banner showing, nothing is
        // persisted, and _dismissedUpdateVersion becomes null.
        var snoozed = AvailableUpdate?.LatestVersion;
        _dismissedUpdateVersion = snoozed;
        AvailableUpdate = null;
        if (snoozed is null) return;
        try
        {
            // The snooze expires three days from now, in UTC. If persisting fails, the banner
            // stays hidden only for this view model's lifetime.
            await ServiceLocator.PreferencesStore
                .SnoozeUpdateAsync(snoozed, DateTimeOffset.UtcNow.AddDays(3)).ConfigureAwait(true);
        }
        catch (Exception ex) { ApexLog.W("Dashboard", "snoozing update failed: " + ex.Message); }
    }

    /// <summary>Reads an unexpired persisted snooze INTO <c>_dismissedUpdateVersion</c>
    /// (clearing it once expired) so it is in force when the update is actually judged —
    /// previously the snooze was written but never read back, so it expired on the spot.
    /// Awaited by LoadAsync before ApplyAppUpdate.</summary>
    private async Task LoadUpdateSnoozeAsync()
    {
        try
        {
            var until = await ServiceLocator.PreferencesStore.UpdateSnoozedUntilAsync().ConfigureAwait(true);
            // Stored as Unix milliseconds. A missing value fails the pattern and clears the
            // snooze, the same as an expired one.
            if (until is long ms && DateTimeOffset.FromUnixTimeMilliseconds(ms) > DateTimeOffset.UtcNow)
            {
                _dismissedUpdateVersion = await ServiceLocator.PreferencesStore.UpdateSnoozedVersionAsync().ConfigureAwait(true);
                return;
            }
            // An expired snooze is forgotten, so the same version can show the banner again.
            _dismissedUpdateVersion = null;
        }
        catch (Exception ex) { ApexLog.W("Dashboard", "reading update snooze failed: " + ex.Message); }
    }

    private void ApplyAppUpdate(Dictionary<string, AppUpdateInfo>? updates)
    {
        AppUpdateInfo? result = null;
        if (updates is not null
            && updates.TryGetValue("windows", out var info)
            && !string.IsNullOrWhiteSpace(info.LatestVersion)
            && !string.IsNullOrWhiteSpace(info.DownloadUrl)
            // Only forward to a real download — never hand a malformed (or compromised-backend)
            // URL to the browser/launcher via the Update button.
            && info.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && Version.TryParse(info.LatestVersion, out var remote)
            && Norm(remote) > Norm(CurrentAppVersion)
            && info.LatestVersion != _dismissedUpdateVersion)
        {
            result = info;
        }
        AvailableUpdate = result;
    }

    /// <summary>Reads the account's personal configs purely to decide whether the chip
    /// appears — its own catch, so a failure never knocks the hosts refresh over.</summary>
    private async Task RefreshPersonalConfigFlagAsync()
    {
        try
        {
            var configs = await _personalServerRepo.ListAsync().ConfigureAwait(true);
            HasPersonalConfigs = configs.Count > 0;
        }
        catch (Exception ex)
        {
            // The chip stays hidden — the toolbar menu retains the Speed-test entry.
            ApexLog.W("Dashboard", "personal config check failed: " + ex.Message);
        }
    }

    private void EnsureSelection()
    {
        // Picked = location + PROTOCOL. A tap on a tier group in the all-servers view
        // sets both (the .clientWireGuard parity) — the view reads SelectedServer, so
        // the protocol must travel with the pick (User043).
        if (SelectedServer is null || Servers.All(s => s.Id != SelectedServer.Id))
        {
            ApexLog.D("Dashboard", $"EnsureSelection RESET->first prevSel={SelectedServer?.Id} list=[{string.Join(",", Servers.Select(s => s.Id))}]");
            // Matching is by Id, so a catalog pick never survives a switch to My configs, whose
            // ids are negated. An empty list leaves SelectedServer null.
            SelectedServer = Servers.FirstOrDefault();
        }
        var protocols = SelectedServer?.Protocols ?? new List<string>();
        // A protocol this server lists is kept. With none chosen yet, the settings default wins if
        // the server lists it, otherwise the first listed; "auto" is never listed, so it always
        // yields the first. An unsupported leftover falls to the first listed, not the default. A
        // server with no protocols gives null.
        if (SelectedProtocol is null || !protocols.Contains(SelectedProtocol))
            SelectedProtocol = SelectedProtocol is null && protocols.Contains(_defaultProtocol) ? _defaultProtocol : protocols.FirstOrDefault();
    }

    /// <summary>The settings' default protocol ("auto" is no protocol, so it keeps the server's first).</summary>
    private string _defaultProtocol = "auto";

    /// <summary>Auto-connect runs once per launch, on the dashboard's first successful load.</summary>
    internal static bool AutoConnectPending = true;

    /// <summary>Auto-connect on launch: back to the last server and protocol (when the list still
    /// has them), through the power button's own gates — a free-tier block opens Plans instead.</summary>
    private async Task AutoConnectOnLaunchAsync(AppSettings settings)
    {
        // Skipped when already connected or mid-transition, e.g. when the user pressed the button
        // before the first load finished.
        if (!settings.AutoConnectEnabled || IsConnected || IsBusy) return;
        var lastServerId = await ServiceLocator.PreferencesStore.LastServerIdAsync().ConfigureAwait(true);
        var lastProtocol = await ServiceLocator.PreferencesStore.LastProtocolAsync().ConfigureAwait(true);
        // An id missing from the current list keeps whatever EnsureSelection picked. The stored
        // protocol applies only when that server lists it.
        if (Servers.FirstOrDefault(s => s.Id == lastServerId) is { } last)
        {
            SelectedServer = last;
            if (lastProtocol is not null && last.Protocols.Contains(lastProtocol)) SelectedProtocol = lastProtocol;
        }
        ApexLog.D("Dashboard", $"auto-connect on launch: server={SelectedServer?.Id} protocol={SelectedProtocol}");
        // Routed through the power button, so the free-tier gate opens Plans instead of
        // connecting.
        await TogglePowerAsync().ConfigureAwait(true);
    }

    /// <summary>Selector switch between the default list and the streaming-optimized one
    /// (BaseDashboardActivity's <c>onSourceChanged</c> — re-fetches instead of filtering).
    /// Entering hosts mode also exits My configs mode; no-ops when already in the mode.</summary>
    public async Task ToggleStreamingAsync(bool streamingOnly)
    {
        // From My configs mode the switch always reloads, even when the streaming flag already
        // matches.
        if (ShowStreamingOnly == streamingOnly && !IsShowingPersonalConfigs) return;
        ShowStreamingOnly = streamingOnly;
        IsShowingPersonalConfigs = false;
        await ReloadServersAsync().ConfigureAwait(true);
    }

    /// <summary>My configs mode: the account's own imported servers listed as locations
    /// (exits the streaming / explore modes); no-ops when already in it.</summary>
    public async Task ShowPersonalConfigsAsync()
    {
        if (IsShowingPersonalConfigs) return;
        IsShowingPersonalConfigs = true;
        ShowStreamingOnly = false;
        IsLoadingServers = true;
        ServerLoadError = null;
        try
        {
            var configs = await _personalServerRepo.ListAsync().ConfigureAwait(true);
            Servers.Clear();
            foreach (var c in configs)
            {
                // For example, config 7 is listed as id -7. Its real id stays in PersonalConfigId
                // for the connect and result calls.
                Servers.Add(new VpnServer
                {
                    Id = -c.Id, // kept apart from the catalog's ids
                    Name = c.DisplayName,
                    IpAddress = c.ServerIp,
                    Country = "My config",
                    CountryCode = c.CountryCode ?? "XX",
                    ProtocolsRaw = c.ProtocolName,
                    IsPersonalConfig = true,
                    PersonalConfigId = c.Id,
                });
            }
            HasPersonalConfigs = configs.Count > 0;
            EnsureSelection();
        }
        catch (Exception ex)
        {
            ServerLoadError = "Could not load your configs.";
            ApexLog.E("Dashboard", "personal config load failed", ex);
        }
        finally
        {
            IsLoadingServers = false;
        }
    }

    /// <summary>An own config's connect: the API hands back its address and params, which become
    /// the controller's client_config. No VPN session is opened for it.</summary>
    private async Task<(ConnectResponse Session, PersonalServerConnectResponse Attempt)> ConnectPersonalAsync(VpnServer server)
    {
        // PersonalConfigId is set on every entry built in ShowPersonalConfigsAsync, and only those
        // entries are IsPersonalConfig, the only way here.
        var attempt = await _personalServerRepo.ConnectAsync(server.PersonalConfigId!.Value, DeviceInfo.DeviceOs).ConfigureAwait(true);
        // The params are copied first and host/port are assigned after, so they replace any
        // same-named keys the API sent.
        var config = new Dictionary<string, System.Text.Json.JsonElement>(attempt.Params)
        {
            ["host"] = System.Text.Json.JsonSerializer.SerializeToElement(attempt.ServerIp),
            ["port"] = System.Text.Json.JsonSerializer.SerializeToElement(attempt.ServerPort),
        };
        // This id never reaches the session endpoints: ConnectAsync does not record it as open,
        // and DisconnectAsync skips the server call for own configs.
        return (new ConnectResponse { SessionId = $"personal-{attempt.AttemptId}", ClientConfig = config, ServerIp = attempt.ServerIp }, attempt);
    }

    /// <summary>Best-effort report of an own config's connect outcome (null error = success).</summary>
    private async Task ReportPersonalResultAsync(PersonalServerConnectResponse attempt, int id, Exception? error)
    {
        try
        {
            // Success is reported when error is null. Otherwise the report carries code
            // "tunnel_start_failed" and the exception message.
            await _personalServerRepo.ReportResultAsync(id, attempt.AttemptId, error is null,
                error is null ? null : "tunnel_start_failed", error?.Message).ConfigureAwait(true);
        }
        catch (Exception ex) { ApexLog.W("Dashboard", "personal config result report failed: " + ex.Message); }
    }

    /// <summary>Shared by the mode toggles on both platforms: re-point the pool (and
    /// optimized-gateway) lists at the new endpoint and fall back on a first sane
    /// selection, since the previous pick may not exist in the new list.</summary>
    private async Task ReloadServersAsync()
    {
        IsLoadingServers = true;
        ServerLoadError = null;
        try
        {
            var servers = await _serverRepo.FetchAsync(streaming: ShowStreamingOnly).ConfigureAwait(true);
            Servers.Clear();
            foreach (var s in servers) Servers.Add(s);
            EnsureSelection();
        }
        catch (Exception ex)
        {
            ServerLoadError = "Could not load servers.";
            ApexLog.E("Dashboard", "server reload failed", ex);
        }
        finally
        {
            IsLoadingServers = false;
        }
    }

    /// <summary>Raised when the user taps Upgrade on the free-tier notice — the same
    /// navigation the mobile notices fire (UpgradePlanActivity.open).</summary>
    public event Action? PlansRequested;

    /// <summary>Power button: disconnect if connected, otherwise run the connect flow.</summary>
    public async Task TogglePowerAsync()
    {
        // Before any other logging: were these breadcrumbs absent the last two Android
        // wedges (User020 free-tier, User007 premium-connecting), or was the page's
        // loaded EPOCH stale instead? (User020: the power lambda reads ITS page's vm —
        // a recreated DashboardPage bound to a never-loaded ViewModel had FreeTierBlocked
        // false + SelectedServer null → no-op. Counters below are for that theory too.)
        ApexLog.D("Dashboard", $"toggle tapped: state={ConnectionState.GetType().Name} server={SelectedServer?.Id} protocol={SelectedProtocol ?? "<null>"} busy={IsBusy} freeBlocked={FreeTierBlocked}");
        if (IsConnected)
        {
            await DisconnectAsync().ConfigureAwait(true);
            // Leaving an engaged kill switch behind would strand the user's whole network
            // behind the WFP default-block, and Apply ADDs the next filter set on top of
            // the orphaned rule (duplicates accumulate until the engine re-opens).
            await KillSwitch.DisengageAsync().ConfigureAwait(true);
            // Cleared only once the disengage has returned, so the next connect engages afresh.
            _killSwitchEngaged = false;
            return;
        }
        // Taps during Connecting, Disconnecting or RequestingAd are ignored.
        if (IsBusy) return;
        // Gate (User015/16): free-tier + outside intro window can't connect — raise the
        // same plans navigation the mobile notices do instead of a vague error.
        if (FreeTierBlocked)
        {
            PlansRequested?.Invoke();
            return;
        }
        await ConnectAsync().ConfigureAwait(true);
    }

    /// <summary>0..1 progress of the current connect/disconnect cycle, for the pie animation.</summary>
    public double ConnectProgress { get => _connectProgress; private set => SetProperty(ref _connectProgress, value); }
    private double _connectProgress;

    public async Task ConnectAsync()
    {
        // Defensive fallback: a connect with nothing selected (a stale-selection edge in
        // a rebuilt pool, User020 thread) must degrade to the first location instead of
        // dying on "Pick a server and protocol first." The visible selection resyncs too
        // (a connect went through but then showed "No location selected" because selection
        // was only synced on the initial render).
        if (SelectedServer is null && Servers.Count > 0)
        {
            SelectedServer = Servers[0];
            ApexLog.D("Dashboard", $"connect: no location selected -- using the first one ({SelectedServer.Id})");
        }
        if (SelectedServer is { } picked
            && (SelectedProtocol is null || !picked.Protocols.Contains(SelectedProtocol)))
        {
            // Also replaces a protocol left over from another server. The server's first protocol
            // is used here, not the settings default.
            SelectedProtocol = picked.Protocols.FirstOrDefault();
        }
        var server = SelectedServer;
        var protocol = SelectedProtocol;
        // Reached only with an empty list, or a server that lists no protocols.
        if (server is null || string.IsNullOrEmpty(protocol))
        {
            ConnectionState = new ConnectionState.Error("Pick a server and protocol first.");
            return;
        }

        // The controller is chosen by the protocol string. A missing or unavailable one refuses
        // before any server call, so no session is opened.
        var tunnel = _tunnels.For(protocol);
        if (tunnel is null || !tunnel.IsAvailable)
        {
            ConnectionState = new ConnectionState.Error(
                "The " + protocol + " tunnel can't run on this machine.");
            StatusMessage = "Try another protocol, or reinstall if this keeps happening.";
            ApexLog.W("Dashboard", "connect refused: controller for '" + protocol + "' missing or unavailable");
            return;
        }

        ConnectProgress = 0.0;
        ConnectionState = ConnectionState.ConnectingState;
        StatusMessage = null;
        LastErrorCode = null;
        // Declared outside the try so the catches can tell how far the attempt got. A null session
        // means the server connect itself failed.
        ConnectResponse? session = null;
        PersonalServerConnectResponse? attempt = null;

        try
        {
            if (server.IsPersonalConfig) (session, attempt) = await ConnectPersonalAsync(server).ConfigureAwait(true);
            else session = await _vpnRepo.ConnectAsync(server.Id, protocol).ConfigureAwait(true);
            _currentSessionId = session.SessionId;
            ConnectProgress = 0.5;

            await tunnel.StartAsync(session, Token).ConfigureAwait(true);

            ConnectedIp = session.AssignedIp ?? session.ServerIp;
            ConnectionState = new ConnectionState.Connected(session.SessionId);
            // Recorded only after StartAsync returned. The health loop and DisconnectAsync act on
            // these fields.
            _activeTunnel = tunnel;
            _activeServer = server;
            _activeProtocol = protocol;
            // StartTimer resets ConnectedSeconds and the reconnect guard.
            StartTimer();
            if (attempt is not null) await ReportPersonalResultAsync(attempt, server.PersonalConfigId!.Value, null).ConfigureAwait(true);

            // The kill switch sits in front of every tunnel except IKEv2/IPsec (User008):
            // sing-box and the WireGuard controller both add their TUN interface to the
            // allow-list themselves.
            if (_activeProtocol != "ikev2_ipsec")
            {
                try
                {
                    var settings = await _settingsRepo.FetchAsync().ConfigureAwait(true);
                    // The flag keeps a repeated connect from engaging a second time on top of the
                    // filters already in place.
                    if (settings.KillSwitchEnabled && !_killSwitchEngaged)
                    {
                        await KillSwitch.EngageAsync().ConfigureAwait(true);
                        _killSwitchEngaged = true;
                    }
                    else if (!settings.KillSwitchEnabled && _killSwitchEngaged)
                    {
                        // Turned off while a dropped session kept it engaged.
                        await KillSwitch.DisengageAsync().ConfigureAwait(true);
                        _killSwitchEngaged = false;
                    }
                }
                catch (Exception ex)
                {
                    // Best effort: the tunnel is up — an engagement failure must not drop it.
                    ApexLog.W("Dashboard", "kill-switch engage failed: " + ex.Message);
                }
            }

            // Crash recovery: if this process dies while connected, the next launch closes
            // the orphaned session instead of leaving it open forever (User021).
            if (attempt is null) await ServiceLocator.PreferencesStore.SetOpenSessionIdAsync(session.SessionId).ConfigureAwait(true);

            // "Connect to last server" startup memory (mirrors ProtocolManager's
            // KEY_LAST_SERVER_ID); the null-then-set ink race on Windows was fixed in
            // CountryRow, so recording the pick here is safe again.
            await ServiceLocator.PreferencesStore.SetLastConnectionAsync(server.Id, protocol).ConfigureAwait(true);

            // Review-prompt eligibility (IOS009): the counter the mobile
            // ConnectionReviewCoordinator reads at its 2nd-connect / 7-day gate.
            await ServiceLocator.PreferencesStore.IncrementSuccessfulConnectionsAsync().ConfigureAwait(true);
        }
        catch (ApiServerException ex)
        {
            // Premium / subscription / device-limit — the server refused before any tunnel started.
            LastErrorCode = ex.Code;
            ConnectionState = new ConnectionState.Error(ConnectErrorMessage(ex));
            ApexLog.E("Dashboard", "connect refused by server: " + ex.Code);
            RemoteLogger.Error("connect", ex.Code ?? $"http_{ex.Status}", ex.ServerMessage,
                "DashboardViewModel.ConnectAsync", protocol, server.Id);
            // A refusal normally comes from the connect call itself, leaving session null. Only a
            // session that was already opened is closed.
            if (session is not null) await ReportLocalFailureAsync(session.SessionId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Map an obvious WireGuard handshake timeout to a clearer, actionable hint (mirrors WireGuardEngine).
            ConnectionState = new ConnectionState.Error(
                session is not null && protocol == "wireguard"
                    ? "WireGuard couldn't connect. It may be blocked on your network — try another protocol such as Xray or Hysteria2."
                    : "Could not connect. Please try again.");
            ApexLog.E("Dashboard", "connect failed", ex);
            // Tunnel-start failure (WireGuard handshake / engine error) — distinct from the server
            // refusal above, so the dashboard can tell "tunnel broken" from "can't connect".
            RemoteLogger.Error("connect", session is null ? "connect_failed" : (protocol == "wireguard" ? "wireguard_handshake_failed" : "tunnel_start_failed"),
                ex.Message, "DashboardViewModel.ConnectAsync", protocol, server.Id);
            // Own configs report to their own endpoint. An opened catalog session is closed with
            // "network_error" instead.
            if (attempt is not null) await ReportPersonalResultAsync(attempt, server.PersonalConfigId!.Value, ex).ConfigureAwait(true);
            else if (session is not null) await ReportLocalFailureAsync(session.SessionId).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Plain-language line for a server-side connect refusal: the configured tier matrix
    /// raced a downgrade this app's cached profile hadn't
    /// caught up to. The server's own English sentence is the fallback — it is still better
    /// than "Could not connect."
    /// </summary>
    private static string ConnectErrorMessage(ApiServerException e) => e.Code switch
    {
        "intro_trial_expired"
            => "Your 7-day free trial has ended. Choose a plan to keep connecting.",
        "premium_required" or "subscription_required" or "free_tier_country_blocked"
            => "Your plan doesn't include this connection. Choose a plan to keep connecting.",
        "device_limit_reached"
            => "You've reached the device limit for your plan. Disconnect another device and try again.",
        _ => e.ServerMessage ?? "Could not connect.",
    };

    /// <summary>Best-effort disconnect (reason explains WHY — the reporting PHP maps each
    /// class to a distinct, actionable user message).</summary>
    public async Task DisconnectAsync(string reason = "user_disconnect")
    {
        // Only the Connected state tears down. From Connecting or Error this returns untouched.
        // The pattern also supplies the session id used below.
        if (ConnectionState is not ConnectionState.Connected connected) return;
        ConnectionState = ConnectionState.DisconnectingState;
        // The timer stops before any await, so a health check cannot act on a connection that is
        // being torn down.
        StopTimer();

        // Byte counters for the session-disconnect record (bytes_sent/received, may be
        // zero) come from the ACTIVE tunnel — typed fields, not the foreach that once
        // invoked the old 4-arg TunnelController.StopAsync against its 3-param version.
        // Resolved via the protocol when the instance didn't
        // survive a restart.
        var protocol = SelectedProtocol;
        // Without a recorded instance, the fallback uses the current SelectedProtocol, not
        // necessarily the one that connected.
        var tunnel = _activeTunnel ?? (protocol is null ? null : _tunnels.For(protocol));
        // Counters are read before StopAsync. A tunnel without counters gives null, and 0 bytes
        // are reported.
        var stats = tunnel?.StatisticsSnapshot();
        // A stop failure is only logged; the server close and state reset below still run.
        try { if (tunnel is not null) await tunnel.StopAsync(Token).ConfigureAwait(true); }
        catch (Exception ex) { ApexLog.E("Dashboard", "local tunnel stop failed", ex); }

        // An own config has no VPN session to close.
        try { if (_activeServer?.IsPersonalConfig != true) await _vpnRepo.DisconnectAsync(connected.SessionId, stats?.Sent ?? 0, stats?.Received ?? 0, reason).ConfigureAwait(true); }
        catch (Exception ex) { ApexLog.W("Dashboard", "server-side disconnect failed: " + ex.Message); /* Best effort, matching mobile. */ }

        _currentSessionId = null;
        try { await ServiceLocator.PreferencesStore.SetOpenSessionIdAsync(null).ConfigureAwait(true); }
        catch (Exception ex) { ApexLog.W("Dashboard", "clearing open session id failed: " + ex.Message); }
        ConnectedIp = null;
        ConnectedSeconds = 0;
        // Keep the kill switch's lockout filter intact on purpose: an engaged kill switch
        // must keep blocking even between sessions.
        ConnectionState = ConnectionState.DisconnectedState;
        _activeTunnel = null;
        _activeServer = null;
        _activeProtocol = null;
    }

    /// <summary>The engine failed before a tunnel ever came up, so this app is the only thing
    /// that knows: close the session the connect just opened rather than waiting out the
    /// 5-minute sweep on the server. Best-effort, matching <see cref="DisconnectAsync"/>.</summary>
    private async Task ReportLocalFailureAsync(string sessionId)
    {
        try
        {
            // The tunnel never carried traffic, hence zero bytes both ways.
            await _vpnRepo.DisconnectAsync(sessionId, 0, 0, "network_error").ConfigureAwait(true);
            ApexLog.D("Dashboard", "orphaned session closed after local tunnel failure");
        }
        catch (Exception ex)
        {
            ApexLog.W("Dashboard", "could not close orphaned session: " + ex.Message);
        }
    }

    /// <summary>Sent bytes at the previous throughput sample, for the deltas below.</summary>
    private long _lastSent;
    /// <summary>Received bytes at the previous throughput sample.</summary>
    private long _lastReceived;
    /// <summary>False until the first successful read — the first sample has no delta yet.</summary>
    private bool _hasStatsBaseline;

    /// <summary>Health checks run on every fifth one-second tick.</summary>
    private const int HealthCheckIntervalTicks = 5;

    /// <summary>End-to-end probe cadence. Every <see cref="ProbeEveryTicks"/>-th health
    /// tick pushes one tiny request THROUGH the tunnel; two failures in a row mean the
    /// tunnel reports healthy while carrying nothing — the EXACT state that strands an
    /// engaged kill switch behind its WFP default-block, which is why the probe runs
    /// BEFORE the kill-switch branch below. Two strikes, not one, so a site outage on
    /// the probe target cannot false-drop the session.</summary>
    private const int ProbeEveryTicks = 30;
    private int _probeFailures;

    /// <summary>HEAD through the ACTUAL tunnel — there is no local proxy for Xray/WG
    /// (the engine owns its own TUN interface), so an HttpClient handler proxy would
    /// prove nothing. Any connection error or timeout counts as a failure; a HEAD round
    /// trip sends only ~150 bytes each way per probe. The target is the lightest
    /// dependable generate_204 endpoint, redundant with the health URLs the mobile
    /// CONFIGS repo ships for exactly this purpose.</summary>
    private static readonly System.Net.Http.HttpClient ProbeClient = new()
    {
        // A pass must complete a real round trip — 8 s is ample for a dead tunnel to
        // surface as a failure on the default cadence (two probes ≈ a bounded window
        // after the tunnel actually dies).
        Timeout = TimeSpan.FromSeconds(8),
    };

    private static async Task<bool> ProbeThroughTunnelAsync(CancellationToken ct)
    {
        try
        {
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Head, "https://www.gstatic.com/generate_204");
            // ConfigureAwait(false) is harmless here: nothing after the await touches view-model
            // state, and the caller resumes on its own context.
            using var response = await ProbeClient.SendAsync(request, ct).ConfigureAwait(false);
            // The response is disposed unread. Reaching this line is the whole test, so the status
            // code is never inspected.
            return true; // ANY HTTP response — even an error status — means traffic flowed.
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An HttpClient timeout also surfaces as an OperationCanceledException. The filter
            // rethrows only when the caller's token was cancelled, so a timeout falls through to
            // the catch below and counts as a failed probe.
            throw; // Shutdown — the retry-state caller exits, the plain one unwinds.
        }
        catch
        {
            return false; // Dial error / timeout — no data path.
        }
    }

    /// <summary>Live download rate in Mbps and upload rate in kbps, sampled from the
    /// active tunnel's byte counters; null when unknown, and the UI says so instead of
    /// faking a number.</summary>
    public double? DownloadMbps { get => _downloadMbps; private set => SetProperty(ref _downloadMbps, value); }
    public double? UploadKbps { get => _uploadKbps; private set => SetProperty(ref _uploadKbps, value); }
    private double? _downloadMbps;
    private double? _uploadKbps;

    /// <summary>Samples the tunnel's sent and received byte totals once a second and
    /// converts the deltas to rates. A tunnel without a user-space counter yields null
    /// (→ "—").</summary>
    private void SampleThroughput()
    {
        var snap = _activeTunnel?.StatisticsSnapshot();
        // A null snapshot fails the positional pattern, so "no tunnel" and "no counters" both end
        // here.
        if (snap is not var (sent, received))
        {
            DownloadMbps = null;
            UploadKbps = null;
            // Dropping the baseline means the next real reading only re-seeds the totals.
            // Otherwise it would produce a delta against numbers from before the gap.
            _hasStatsBaseline = false;
            return;
        }
        if (_hasStatsBaseline)
        {
            var downBytes = Math.Max(0, received - _lastReceived);
            var upBytes = Math.Max(0, sent - _lastSent);
            // Rates assume one second between samples. A received delta of 1,250,000 bytes is 10
            // Mbps, and a sent delta of 2,000 bytes is 16 kbps. The Math.Max calls above turn a
            // counter that went backwards into 0 instead of a negative rate.
            DownloadMbps = downBytes * 8.0 / 1_000_000.0;
            UploadKbps = upBytes * 8.0 / 1_000.0;
        }
        // The first reading after a reset stores totals but publishes no rate. Rates appear from
        // the second sample on.
        _lastSent = sent;
        _lastReceived = received;
        _hasStatsBaseline = true;
    }

    private void StartTimer()
    {
        // Stops any earlier loop first, so two loops never increment ConnectedSeconds together.
        // Each loop watches only its own token.
        StopTimer();
        _timerCts = new CancellationTokenSource();
        var ct = _timerCts.Token;
        ConnectedSeconds = 0;
        // Clearing the guard here is also what re-enables health checks after a successful
        // automatic reconnect, since that reconnect ends in StartTimer.
        _reconnecting = false;
        _ = RunTimerAsync(ct);
    }

    /// <summary>
    /// Health-check loop mirroring ProtocolManager's healthCheckRunnable / HealthCheckRunnable:
    /// every 5 seconds check the tunnel; if it's unhealthy and auto-reconnect is on, tear down
    /// and retry.
    /// </summary>
    private async Task RunTimerAsync(CancellationToken ct)
    {
        try
        {
            int tick = 0;
            while (!ct.IsCancellationRequested)
            {
                // Cancelling ct makes this delay throw OperationCanceledException, caught at the
                // end of the method. That is the normal way the loop ends.
                await Task.Delay(1000, ct).ConfigureAwait(true);
                // Ticks count loop passes, not wall-clock seconds. Each pass waits 1 s plus
                // whatever the awaited health check and probe take, so the connected time can
                // drift behind real time.
                ConnectedSeconds++;
                tick++;

                // The live download rate shares this 1 s cadence (BaseDashboardActivity ran
                // its rate sampler on the same handler).
                if (ConnectionState is ConnectionState.Connected) SampleThroughput();

                // A health check needs all of: a tick that is a multiple of 5, the Connected
                // state, a recorded tunnel, and no reconnect in flight.
                if (tick % HealthCheckIntervalTicks == 0 && ConnectionState is ConnectionState.Connected && _activeTunnel is not null && !_reconnecting)
                {
                    // Protocol-agnostic health check: every controller implements
                    // IsHealthy() (the host no longer enumerates
                    // concrete controller types; adding a protocol extends no switch
                    // here). Sing-box controllers additionally self-heal inside
                    // IsHealthy. A dropped tunnel flips the ENGINE off; the IP and the
                    // tunnel interface may not move — only this poll notices.
                    bool healthy = await Task.Run(_activeTunnel.IsHealthy, ct).ConfigureAwait(true);
                    // End-to-end probe, on its cadence, for controllers whose IsHealthy
                    // is interface-presence-only: a dead path keeps the TUN adapter (and
                    // therefore IsHealthy=true) while carrying nothing — which would
                    // otherwise hold the retry state forever with the session neither
                    // tearing down nor reconnecting.
                    if (healthy && tick % ProbeEveryTicks == 0)
                    {
                        // Probes fall on ticks 30, 60, 90…, which are also multiples of 5, so the
                        // enclosing health gate passes. With a dead path, the strikes land on two
                        // consecutive probe ticks, about 30 passes apart, and each probe can take
                        // up to its 8 s timeout before failing.
                        var probeOk = await ProbeThroughTunnelAsync(ct).ConfigureAwait(true);
                        // One successful probe clears the count. A failure followed by a pass
                        // starts over, so only two consecutive misses drop the session.
                        if (probeOk) _probeFailures = 0;
                        else if (++_probeFailures >= 2)
                        {
                            // Reset before the drop path so the next connection's loop does not
                            // start one strike down; StartTimer does not clear this counter.
                            _probeFailures = 0;
                            healthy = false; // full drop path below — kill-switch recovery hint included
                            ApexLog.W("Dashboard", "health check: end-to-end probe failed twice -- tunnel carries no traffic");
                        }
                    }
                    if (!healthy)
                    {
                        ApexLog.W("Dashboard", "health check: " + _activeProtocol + " tunnel reported unhealthy -- investigating");
                        // The drop itself (the "killed off" inspection). Which branch recovers it is a separate, later event.
                        RemoteLogger.Error("network", "tunnel_unhealthy", "health check reported the tunnel unhealthy",
                            "DashboardViewModel.RunTimerAsync", _activeProtocol, _activeServer?.Id);
                        // BaseDashboardActivity's AUTO_RECONNECT branch: when the setting is off,
                        // a dropped session just disconnects instead of re-dialling — the
                        // "tunnel down" notice and the game-detected auto-connect path (User005)
                        // both count on this flag being live on Windows too.
                        AppSettings settings;
                        try { settings = await _settingsRepo.FetchAsync().ConfigureAwait(true); }
                        catch (Exception ex)
                        {
                            // Without the setting there is no telling reconnect from report —
                            // decide on the next poll, as while the network is gone.
                            ApexLog.W("Dashboard", "health check: settings fetch failed, deferring: " + ex.Message);
                            // This skips only the rest of this pass. tick keeps counting, so the
                            // next decision comes at the next multiple of 5 ticks, with the tunnel
                            // still treated as up.
                            continue;
                        }
                        if (!settings.AutoReconnectEnabled)
                        {
                            ApexLog.D("Dashboard", "health check: auto-reconnect is off -- surfacing the drop instead");
                            // DisconnectAsync finishes by setting the state to Disconnected. The
                            // Error assignment just below must come after it, or the disconnect
                            // would overwrite it.
                            await DisconnectAsync("network_error").ConfigureAwait(true);
                            // Make the drop LOUD: a silent
                            // disconnect with the kill switch engaged leaves users
                            // fully blocked on a live session and looks like "the app
                            // killed my internet". Say it and give the way out.
                            ConnectionState = new ConnectionState.Error(settings.KillSwitchEnabled && _killSwitchEngaged
                                ? "The connection dropped. The kill switch is blocking traffic — press Connect to reconnect, or turn the kill switch off in Settings."
                                : "The connection dropped. Press Connect to try again.");
                            // DisconnectAsync has already cancelled ct through StopTimer, so the
                            // loop condition would end the loop on its next check anyway. This
                            // just ends it at once.
                            break;// stop this health-check loop after the terminal drop
                        }
                        // With no link, nothing happens this pass and _reconnecting stays false.
                        // The same check runs again 5 ticks later.
                        if (ServiceLocator.NetworkMonitor.Current != Connectivity.Online)
                        {
                            // Dial attempts would only time out while the network itself
                            // is gone — defer until the next poll once there is a link.
                            ApexLog.D("Dashboard", "health check: network itself isn't online, deferring reconnect");
                        }
                        else
                        {
                            _reconnecting = true; // guard against concurrent reconnects racing each other
                            _ = HandleTunnelDroppedAsync(Token); // not ct: the teardown's StopTimer cancels that one
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* timer stopped on a passive disconnect — expected */ }
    }

    /// <summary>
    /// Automatic reconnect — mirrors the native apps' tunnelOnAuthFailure reconnect: tear the dead
    /// session down, then re-run the SAME connect flow with the last server+protocol.
    /// ConnectAsync's own catch resets ConnectionState to Error and surfaces SERVER refusals
    /// (premium_only / subscription_required / device_limit_reached via ApiServerException), so the
    /// user never silently loses protection AND a server-side failure is shown, not swallowed.
    /// Bounded by the _reconnecting single-flight guard (one attempt at a time, no retry storm).
    /// </summary>
    private async Task HandleTunnelDroppedAsync(CancellationToken ct)
    {
        // Captured before DisconnectAsync, because that call clears _activeServer and
        // _activeProtocol.
        var server = _activeServer;
        var protocol = _activeProtocol;
        try
        {
            StatusMessage = "Connection dropped -- reconnecting…";
            // DisconnectAsync calls StopTimer, which cancels the health loop's token. That is why
            // this method receives Token rather than ct: with ct, the cancellation check below
            // would always return before reconnecting.
            await DisconnectAsync("network_error").ConfigureAwait(true); // server-side close (reason → backend error map) + local teardown

            // If the drop was transient a new connect usually succeeds; if not, the server's reason
            // (eligibility / device-limit) lands in the error state — the user learns WHY instead
            // of being left silently disconnected.
            if (ct.IsCancellationRequested || server is null || protocol is null) return;
            // Restores the dropped pair so ConnectAsync redials it, not whatever the user may have
            // selected since.
            SelectedServer = server;
            SelectedProtocol = protocol;
            await ConnectAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ApexLog.E("Dashboard", "automatic reconnect failed", ex);
        }
        finally
        {
            // Cleared on every exit, including the early return and a failed reconnect, so health
            // checks resume on the next timer.
            _reconnecting = false;
        }
    }

    private void StopTimer()
    {
        // Cancel before Dispose so the running loop sees the cancellation. Nulling the field makes
        // a second call, such as DisconnectAsync followed by Dispose, a no-op.
        _timerCts?.Cancel();
        _timerCts?.Dispose();
        _timerCts = null;
    }

    /// <summary>Deregisters from the account-epoch bus on a REAL teardown (ConfiguredPage.DisposeContent
    /// → ViewModel.Dispose) and stops the page-local ticker. A force-close that never reaches here
    /// orphans nothing durable — the session sweep closes the server side.</summary>
    public override void Dispose()
    {
        // The locator's event holds this handler. Without removal, a disposed view model would
        // keep reacting to epoch changes and reloading.
        ServiceLocator.AccountEpochChanged -= OnAccountEpochChanged;
        StopTimer();
        base.Dispose();
    }

    /// <summary>The account-epoch handler (re-arms on a genuine login-identity change). The subscription is
    /// torn down in Dispose.</summary>
    private async void OnAccountEpochChanged(int epoch)
    {
        // RE-ARM CONTRACT: Root.OnAuthInvalidated recreates SERVER-scoped pages when the
        // account identity changes (logout AND a real account switch via
        // logout+login(newEmail)), and the freshly built DashboardPage subscribes to a
        // ViewModel whose LoadAsync already stamped the CURRENT epoch (the epoch emits
        // before commit, so the old teardown's LoadAsync runs mid-drain). Without this
        // re-arm the recreated page sits on "Loading servers…" forever — the newest-reader
        // variant of User020, lasting the whole session since only LoadAsync() clears it.
        if (epoch == _loadedAtEpoch) return;
        // Defence in depth: a live tunnel at a genuine account switch would strand the
        // dead session on the server until the 5-min sweep — tear it down here too
        // (User010). Best-effort: the sweep is the backstop.
        //
        // Awaited so the disconnect's ASYNC phases (tunnel stop + server log) finish BEFORE
        // the re-fetch below repopulates this recreated page's server list.
        if (IsConnected) { await DisconnectAsync("auth_failed").ConfigureAwait(true); await KillSwitch.DisengageAsync().ConfigureAwait(true); _killSwitchEngaged = false; }
        // Re-arm UNCONDITIONALLY on an epoch change (User020 / live user024): the earlier
        // ServerLoadError gate left the CONTINUING Dashboard's list EMPTY when it still
        // held the logged-out account's servers but no longer matched the epoch (epoch
        // advanced without a full recreate) — the follow-up refresh's identity check then
        // silently dropped, so the home page never re-pointed at the new account.
        await LoadAsync(true).ConfigureAwait(true);
    }

    /// <summary>This app's version, read from the entry assembly (0.0 when unavailable),
    /// compared against the latest release the backend reports.</summary>
    public static Version CurrentAppVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);

    /// <summary>Fills undefined minor/build/revision parts with 0 so a 3-part release tag and
    /// a 4-part assembly version compare by their numbers alone (the inverse of the App010
    /// trap — a hotfix build alerting users off the store that do not have it).</summary>
    internal static Version Norm(Version v) =>
        new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
