using System.Text.Json;
using System.Text.Json.Nodes;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Local;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Data.Remote;

namespace DaldeVia.Core.Data.Repository;

// ---- BootstrapRepository ---------------------------------------------------
//
// Loads the bootstrap blob cache-first (short TTL via a disk-backed
// ApiCache) and primes the profile, settings and server caches from the
// same response.
public sealed class BootstrapRepository
{
    private readonly ApexApiService _api;
    private readonly ProfileRepository _profileRepo;
    private readonly ServerRepository _serverRepo;
    private readonly SettingsRepository _settingsRepo;
    /// <summary>
    /// The "all" and "streaming" keys repeat ServerRepository.CacheKey, but they live in a separate
    /// cache and do not collide.
    /// </summary>
    private readonly ApiCache _cache = new(ApiCache.TtlShort, disk: "bootstrap");

    public BootstrapRepository(
        ApexApiService api,
        ProfileRepository profileRepo,
        ServerRepository serverRepo,
        SettingsRepository settingsRepo)
    {
        _api = api;
        _profileRepo = profileRepo;
        _serverRepo = serverRepo;
        _settingsRepo = settingsRepo;
    }

    // A session probe bypasses the cache like force, so a dead token surfaces as a 401.
    public Task<BootstrapResponse> LoadAsync(bool streaming = false, bool force = false, bool probeSession = false)
        => _cache.GetAsync(
            streaming ? "streaming" : "all",
            force || probeSession,
            async () =>
            {
                // The domain caches are primed only inside the factory. A bootstrap cache hit
                // leaves them untouched.
                var response = await _api.GetBootstrapAsync(
                    streaming ? 1 : null).ConfigureAwait(false);
                // The profile cell is left as is when the response carries no profile. Settings
                // and servers are overwritten unconditionally.
                if (response.Profile is { } profile)
                    _profileRepo.Cache.Put("value", profile);
                _settingsRepo.Cache.Put("value", response.Settings);
                // Stored under the key ServerRepository.FetchAsync reads, so a later fetch of the
                // same list is a cache hit.
                _serverRepo.Cache.Put(
                    ServerRepository.CacheKey(streamingOnly: streaming),
                    response.Servers);
                return response;
            });

    /// Drops the shared bootstrap cell AND every domain repository's
    /// cells/disk entries it overlaps with - re-checking identity
    /// (logout / login / register / auth-key submit) is the one moment
    /// a genuine full reset is right, since a new user session may not
    /// share any cached profile/settings with the previous one.
    public void InvalidateAll()
    {
        _cache.Invalidate();
        _profileRepo.Invalidate();
        _serverRepo.Invalidate();
        _settingsRepo.Invalidate();
    }

    /// Drops every cell whose `StoredAt` is older than `age` (in-memory
    /// AND its on-disk entry), while preserving anything fresher. Unlike
    /// the full `InvalidateAll` above, this lets a plan/server-set/settings
    /// that changed while the app sat idle get re-fetched without wiping
    /// a response that is still fresh.
    public void InvalidateOlderThan(TimeSpan age)
    {
        _cache.InvalidateOlderThan(age);
        _profileRepo.InvalidateOlderThan(age);
        _serverRepo.InvalidateOlderThan(age);
        _settingsRepo.InvalidateOlderThan(age);
    }
}

// ---- AuthRepository --------------------------------------------------------
//
// Email + one-time-code sign-in and Google sign-in. A successful sign-in
// stores the session token itself; the server's refusals (bad address,
// wrong or expired code) come back as EmailLoginException with a readable
// message.

public sealed class AuthRepository
{
    private readonly ApexApiService _api;
    private readonly TokenStore _tokenStore;
    private readonly DeviceInfo _deviceInfo;

    public AuthRepository(ApexApiService api, TokenStore tokenStore, DeviceInfo deviceInfo)
    {
        _api = api;
        _tokenStore = tokenStore;
        _deviceInfo = deviceInfo;
    }

    public async Task RequestLoginCodeAsync(string email)
    {
        var body = await DeviceBodyAsync().ConfigureAwait(false);
        body["email"] = email.Trim().ToLowerInvariant();
        // Only 4xx server refusals become EmailLoginException. 5xx answers and network failures
        // propagate unchanged. A 401 is ApiUnauthorizedException, which this filter never catches.
        try { await _api.RequestLoginCodeAsync(body).ConfigureAwait(false); }
        catch (ApiServerException e) when (e.Status is >= 400 and < 500)
        {
            throw new EmailLoginException(e.ServerMessage ?? "Could not send a code to this address.");
        }
    }

    /// Returns the session token, already stored.
    public async Task<string> VerifyLoginCodeAsync(string email, string code)
    {
        var body = await DeviceBodyAsync().ConfigureAwait(false);
        body["email"] = email.Trim().ToLowerInvariant();
        // "123 456" and "123-456" both become "123456".
        body["code"] = AccountRepository.NormalizeCode(code);
        VerifyLoginCodeResponse response;
        try { response = await _api.VerifyLoginCodeAsync(body).ConfigureAwait(false); }
        catch (ApiServerException e) when (e.Status is >= 400 and < 500)
        {
            throw new EmailLoginException(e.ServerMessage ?? "That code is not valid. Please check it and try again.");
        }
        return SaveToken(response.Token);
    }

    public async Task<string> GoogleSignInAsync(string idToken)
    {
        var body = await DeviceBodyAsync().ConfigureAwait(false);
        body["id_token"] = idToken;
        // Unlike email sign-in, server refusals here are not wrapped and surface as
        // ApiServerException.
        var response = await _api.GoogleSignInAsync(body).ConfigureAwait(false);
        return SaveToken(response.Token);
    }

    private string SaveToken(string? token)
    {
        // A blank token raises EmailLoginException on the Google path too, and nothing is stored.
        if (string.IsNullOrWhiteSpace(token))
            throw new EmailLoginException("Sign-in did not complete. Please try again.");
        _tokenStore.SaveToken(token);
        return token;
    }

    /// <summary>
    /// Returns a new object on every call, so callers can add fields freely.
    /// </summary>
    private async Task<JsonObject> DeviceBodyAsync()
    {
        var deviceId = await _deviceInfo.UuidAsync().ConfigureAwait(false);
        return new JsonObject
        {
            ["device_uuid"] = deviceId,
            ["device_name"] = _deviceInfo.Name,
            ["device_os"] = _deviceInfo.OsVersion,
        };
    }
}

/// A sign-in refusal whose message can be shown to the user as it is.
public sealed class EmailLoginException : Exception
{
    public EmailLoginException(string message) : base(message) { }
}

// ---- ProfileRepository -----------------------------------------------------
//
// Holds the profile cell that BootstrapRepository primes.

public sealed class ProfileRepository
{
    private readonly ApexApiService _api;

    internal ApiCache Cache { get; } = new(ApiCache.TtlShort, disk: "profile");

    public ProfileRepository(ApexApiService api)
    {
        _api = api;
    }

    public void Invalidate() => Cache.Invalidate();

    public void InvalidateOlderThan(TimeSpan age) => Cache.InvalidateOlderThan(age);
}

// ---- ServerRepository ------------------------------------------------------
//
// Server lists, one cell per list (all / streaming-only), primed by
// BootstrapRepository and refetched through the same cache.

public sealed class ServerRepository
{
    private readonly ApexApiService _api;

    internal ApiCache Cache { get; } = new(ApiCache.TtlShort, disk: "servers");

    public ServerRepository(ApexApiService api)
    {
        _api = api;
    }

    public static string CacheKey(bool streamingOnly) => streamingOnly ? "streaming" : "all";

    public Task<List<VpnServer>> FetchAsync(bool streaming = false, bool force = false)
        => Cache.GetAsync(CacheKey(streamingOnly: streaming), force, async () =>
        {
            // Fetches the list alone. Unlike bootstrap, it does not touch the profile or settings
            // cells.
            var response = await _api.ListServersAsync(streaming: streaming ? 1 : null).ConfigureAwait(false);
            return response.Servers;
        });

    public void Invalidate() => Cache.Invalidate();

    public void InvalidateOlderThan(TimeSpan age) => Cache.InvalidateOlderThan(age);
}

// ---- VpnRepository ---------------------------------------------------------

public sealed class VpnRepository
{
    private readonly ApexApiService _api;
    private readonly DeviceInfo _deviceInfo;

    public VpnRepository(ApexApiService api, DeviceInfo deviceInfo)
    {
        _api = api;
        _deviceInfo = deviceInfo;
    }

    public Task<AdTokenResponse> RequestAdTokenAsync()
        => _api.RequestAdTokenAsync();

    /// Reports whether the ad tied to `adToken` has been completed;
    /// any failure counts as not verified.
    public async Task<bool> IsAdVerifiedAsync(string adToken)
    {
        try
        {
            // Any exception, including cancellation and a 401, counts as not verified.
            var response = await _api.AdStatusAsync(adToken).ConfigureAwait(false);
            return response.Completed;
        }
        catch
        {
            return false;
        }
    }

    public async Task<ConnectResponse> ConnectAsync(int serverId, string protocolName, string? adToken = null)
    {
        var deviceId = await _deviceInfo.UuidAsync().ConfigureAwait(false);
        var body = new JsonObject
        {
            ["server_id"] = serverId,
            ["protocol"] = protocolName,
            ["device_uuid"] = deviceId,
            ["device_name"] = _deviceInfo.Name,
            ["device_os"] = _deviceInfo.OsVersion,
        };
        // With no token, the key is left out entirely.
        if (adToken is not null)
            body["ad_token"] = adToken;
        return await _api.ConnectAsync(body).ConfigureAwait(false);
    }

    public async Task DisconnectAsync(
        string sessionId,
        long bytesSent,
        long bytesReceived,
        string reason = "user_disconnect")
    {
        // Byte counts are sent as whole numbers, and the reason defaults to "user_disconnect".
        var body = new JsonObject
        {
            ["session_id"] = sessionId,
            ["bytes_sent"] = bytesSent,
            ["bytes_received"] = bytesReceived,
            ["device_os"] = _deviceInfo.OsVersion,
            ["disconnect_reason"] = reason,
        };
        await _api.DisconnectAsync(body).ConfigureAwait(false);
    }
}

// ---- WalletRepository ------------------------------------------------------

public sealed class WalletRepository
{
    private readonly ApexApiService _api;

    public WalletRepository(ApexApiService api)
    {
        _api = api;
    }

    public Task<WalletData> FetchAsync() => _api.GetWalletAsync();
}

// ---- BillingRepository -----------------------------------------------------

public sealed class BillingRepository
{
    private readonly ApexApiService _api;

    public BillingRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<PaymentRecord>> FetchPaymentsAsync()
    {
        var response = await _api.GetMyPaymentsAsync().ConfigureAwait(false);
        return response.Payments;
    }

    public Task<GoogleVerifyResponse> VerifyGooglePurchaseAsync(
        string purchaseToken,
        string? productId)
    {
        var body = new JsonObject
        {
            ["purchase_token"] = purchaseToken,
        };
        // product_id is omitted when null.
        if (productId is not null)
            body["product_id"] = productId;
        return _api.VerifyGooglePurchaseAsync(body);
    }

    /// Opens the system browser for web Stripe Checkout (free months /
    /// coupons). On Windows there is no native Stripe SDK, so web
    /// Checkout via a secure handoff is the only option.
    public async Task OpenCheckoutAsync(string next = "/checkout")
    {
        var body = new JsonObject { ["next"] = next };
        var response = await _api.CreateWebHandoffAsync(body).ConfigureAwait(false);
        // Checked before launching, so an empty URL never reaches the shell.
        if (string.IsNullOrWhiteSpace(response.Url))
            throw new InvalidOperationException(
                "Could not start checkout. Please try again.");
        // ShellExecute-style launch hands the URL to whatever the user's
        // default browser is.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(response.Url)
            {
                UseShellExecute = true,
            });
    }
}

// ---- DedicatedIpRepository -------------------------------------------------

public sealed class DedicatedIpRepository
{
    private readonly ApexApiService _api;

    public DedicatedIpRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<DedicatedLocation>> FetchLocationsAsync()
    {
        var response = await _api.GetDedicatedLocationsAsync().ConfigureAwait(false);
        return response.Locations;
    }

    public async Task<List<MyDedicatedServer>> FetchMyServersAsync()
    {
        var response = await _api.GetMyDedicatedServersAsync().ConfigureAwait(false);
        return response.Servers;
    }

    public async Task<List<DedicatedIpOrder>> FetchOrdersAsync()
    {
        var response = await _api.GetDedicatedIpOrdersAsync().ConfigureAwait(false);
        return response.Orders;
    }

    /// Returns the full receipt so the purchase flow can inspect the
    /// outcome of the order.
    public Task<DedicatedIpOrderReceipt> CreateOrderAsync(int locationId, int paymentId)
    {
        var body = new JsonObject
        {
            ["location_id"] = locationId,
            ["payment_id"] = paymentId,
        };
        return _api.CreateDedicatedIpOrderAsync(body);
    }

    // Same POST as CreateOrderAsync; the body shape differs
    // (server_id → renewal; location_id → new purchase).
    public Task<DedicatedIpOrderReceipt> RenewServerAsync(int serverId, int paymentId)
    {
        var body = new JsonObject
        {
            ["server_id"] = serverId,
            ["payment_id"] = paymentId,
        };
        return _api.CreateDedicatedIpOrderAsync(body);
    }
}

// ---- DevicesRepository -----------------------------------------------------

public sealed class DevicesRepository
{
    private readonly ApexApiService _api;
    private readonly DeviceInfo _deviceInfo;

    public DevicesRepository(ApexApiService api, DeviceInfo deviceInfo)
    {
        _api = api;
        _deviceInfo = deviceInfo;
    }

    public async Task<List<UserSession>> FetchSessionsAsync()
    {
        var response = await _api.GetSessionsAsync().ConfigureAwait(false);
        return response.Sessions;
    }

    public Task RevokeAsync(int sessionId)
    {
        var body = new JsonObject { ["session_id"] = sessionId };
        return _api.RevokeSessionAsync(body);
    }

    public async Task RegisterPushTokenAsync(string token, string platform = "windows")
    {
        var deviceId = await _deviceInfo.UuidAsync().ConfigureAwait(false);
        // The push token goes under "apns_token" whatever the platform.
        var body = new JsonObject
        {
            ["apns_token"] = token,
            ["device_uuid"] = deviceId,
            ["device_name"] = _deviceInfo.Name,
            ["device_os"] = _deviceInfo.OsVersion,
            ["platform"] = platform,
        };
        await _api.RegisterPushTokenAsync(body).ConfigureAwait(false);
    }

    public Task UnregisterPushTokenAsync(string token)
    {
        // Uses the same key as registration.
        var body = new JsonObject { ["apns_token"] = token };
        return _api.UnregisterPushTokenAsync(body);
    }
}

// ---- NotificationsRepository -----------------------------------------------

public sealed class NotificationsRepository
{
    private readonly ApexApiService _api;

    public NotificationsRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<AppNotification>> FetchAsync()
    {
        var response = await _api.GetNotificationsAsync().ConfigureAwait(false);
        return response.Notifications;
    }

    public Task MarkReadAsync(int id)
    {
        var body = new JsonObject { ["id"] = id };
        return _api.MarkNotificationReadAsync(body);
    }
}

// ---- SettingsRepository ----------------------------------------------------

public sealed class SettingsRepository
{
    private readonly ApexApiService _api;

    // Short TTL + manual invalidate. Disk-backed so settings (notably
    // `default_protocol`) survive an app restart.
    internal ApiCache Cache { get; } = new(ApiCache.TtlShort, disk: "settings");

    public SettingsRepository(ApexApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Uses the same "value" key that BootstrapRepository primes, so a fetch right after bootstrap
    /// is a cache hit.
    /// </summary>
    public Task<AppSettings> FetchAsync(bool force = false)
        => Cache.GetAsync("value", force, async () =>
        {
            var response = await _api.GetSettingsAsync().ConfigureAwait(false);
            return response.Settings;
        });

    public void Invalidate() => Cache.Invalidate();

    // Bootstrap-freshness hook: see BootstrapRepository.InvalidateOlderThan.
    public void InvalidateOlderThan(TimeSpan age) => Cache.InvalidateOlderThan(age);

    public async Task<AppSettings> UpdateAsync(AppSettings settings)
    {
        // All five fields are sent every time, so each call overwrites every one of them on the
        // server.
        var body = new JsonObject
        {
            ["kill_switch_enabled"] = settings.KillSwitchEnabled,
            ["auto_connect_enabled"] = settings.AutoConnectEnabled,
            ["auto_reconnect_enabled"] = settings.AutoReconnectEnabled,
            ["default_protocol"] = settings.DefaultProtocol,
            ["send_diagnostics"] = settings.SendDiagnostics,
        };
        var updated = (await _api.UpdateSettingsAsync(body).ConfigureAwait(false)).Settings;
        // Primes the cell with the server's response so subsequent
        // reads don't need a refetch.
        Cache.Put("value", updated);
        return updated;
    }

    /// Push only the single `ad_consent_given` flag. Separate from
    /// `UpdateAsync(AppSettings)` because it is sent on its own, not as
    /// part of the settings screen's full save.
    public async Task SetAdConsentGivenAsync()
    {
        // The cell is replaced with the full settings the server returns, so all other fields
        // follow the server too.
        var body = new JsonObject { ["ad_consent_given"] = true };
        var updated = (await _api.UpdateSettingsAsync(body).ConfigureAwait(false)).Settings;
        Cache.Put("value", updated);
    }
}

// ---- AccountRepository -----------------------------------------------------
//
// Change-password, forgot-password/reset, set-password, email
// verification/change, delete-account.

public sealed class AccountRepository
{
    private readonly ApexApiService _api;
    private readonly TokenStore _tokenStore;

    public AccountRepository(ApexApiService api, TokenStore tokenStore)
    {
        _api = api;
        _tokenStore = tokenStore;
    }

    public Task ChangePasswordAsync(string currentPassword, string newPassword)
    {
        var body = new JsonObject
        {
            ["current_password"] = currentPassword,
            ["new_password"] = newPassword,
        };
        return _api.ChangePasswordAsync(body);
    }

    public async Task DeleteAccountAsync()
    {
        // The token is deleted only after the call succeeds. If the call throws, the token stays.
        await _api.DeleteAccountAsync().ConfigureAwait(false);
        // Account is gone; drop the token so a subsequent silent
        // re-login doesn't half-work.
        _tokenStore.DeleteToken();
    }

    public async Task RequestPasswordResetAsync(string email)
    {
        var body = new JsonObject { ["email"] = email.Trim().ToLowerInvariant() };
        try { await _api.ForgotPasswordAsync(body).ConfigureAwait(false); }
        catch { /* enumeration protection: always succeed */ }
    }

    public async Task ResetPasswordAsync(string token, string newPassword)
    {
        var body = new JsonObject { ["token"] = token, ["password"] = newPassword };
        // As with delete, the token is dropped only after success, so later requests run without
        // it.
        await _api.ResetPasswordAsync(body).ConfigureAwait(false);
        _tokenStore.DeleteToken();
    }

    /// <summary>
    /// Sends an empty JSON object, "{}", as the body.
    /// </summary>
    public Task RequestSetPasswordCodeAsync()
        => _api.RequestSetPasswordCodeAsync(new JsonObject());

    public Task SetPasswordAsync(string code, string newPassword)
    {
        var body = new JsonObject
        {
            ["code"] = NormalizeCode(code),
            ["new_password"] = newPassword,
        };
        return _api.SetPasswordAsync(body);
    }

    public Task ResendVerificationEmailAsync()
        => _api.ResendVerificationEmailAsync(new JsonObject());

    public Task VerifyEmailAsync(string code)
    {
        var body = new JsonObject { ["code"] = NormalizeCode(code) };
        return _api.VerifyEmailAsync(body);
    }

    public Task RequestEmailChangeAsync(string newEmail)
    {
        var body = new JsonObject { ["new_email"] = newEmail.Trim().ToLowerInvariant() };
        return _api.RequestEmailChangeAsync(body);
    }

    public Task ConfirmEmailChangeAsync(string token)
    {
        var body = new JsonObject { ["token"] = token };
        return _api.ConfirmEmailChangeAsync(body);
    }

    /// <summary>
    /// Removes every space and hyphen, then trims other whitespace at the ends. "12-34 56" becomes
    /// "123456".
    /// </summary>
    internal static string NormalizeCode(string code)
        => code.Replace(" ", "").Replace("-", "").Trim();
}

// ---- ConnectionHistoryRepository -------------------------------------------
//
// Read-only list of the user's past connections.

public sealed class ConnectionHistoryRepository
{
    private readonly ApexApiService _api;

    public ConnectionHistoryRepository(ApexApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// Requests at most 50 records unless the caller passes another limit.
    /// </summary>
    public async Task<List<ConnectionRecord>> FetchAsync(int limit = 50)
    {
        var response = await _api.GetConnectionsAsync(limit).ConfigureAwait(false);
        return response.Connections;
    }
}

// ---- DnsFilteringRepository ------------------------------------------------
//
// Reads and partially updates the DNS filtering flags.

public sealed class DnsFilteringRepository
{
    private readonly ApexApiService _api;

    public DnsFilteringRepository(ApexApiService api)
    {
        _api = api;
    }

    public Task<DnsFilteringState> FetchAsync()
        => _api.GetDnsFilteringAsync();

    public Task<DnsFilteringState> UpdateAsync(bool? blockAds = null, bool? blockMalware = null)
    {
        // Only the flags given are sent. With both null, the body is an empty object.
        var body = new JsonObject();
        if (blockAds.HasValue)
            body["block_ads"] = blockAds.Value;
        if (blockMalware.HasValue)
            body["block_malware"] = blockMalware.Value;
        return _api.UpdateDnsFilteringAsync(body);
    }
}

// ---- TrustedNetworkRepository -----------------------------------------------
//
// List/add/remove trusted networks by SSID.

public sealed class TrustedNetworkRepository
{
    private readonly ApexApiService _api;

    public TrustedNetworkRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<TrustedNetwork>> ListAsync()
    {
        var response = await _api.GetTrustedNetworksAsync().ConfigureAwait(false);
        return response.TrustedNetworks;
    }

    public Task<TrustedNetwork> AddAsync(string ssid)
    {
        // Trimmed so that leading or trailing spaces do not produce a different SSID.
        var body = new JsonObject { ["ssid"] = ssid.Trim() };
        return _api.AddTrustedNetworkAsync(body);
    }

    public Task RemoveAsync(int id)
    {
        var body = new JsonObject { ["id"] = id };
        return _api.RemoveTrustedNetworkAsync(body);
    }
}

// ---- PlansRepository --------------------------------------------------------
//
// Read-only list of available plans.

public sealed class PlansRepository
{
    private readonly ApexApiService _api;

    public PlansRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<PlanRecord>> FetchAsync()
    {
        var response = await _api.GetPlansAsync().ConfigureAwait(false);
        return response.Plans;
    }
}

// ---- PersonalServerRepository ----------------------------------------------
//
// List/import/delete personal servers, connect to one and report the
// connect result. The caller supplies the imported credential already
// resolved from a picked file, pasted text or scanned QR.

public sealed class PersonalServerRepository
{
    private readonly ApexApiService _api;

    public PersonalServerRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<PersonalServer>> ListAsync()
    {
        var response = await _api.GetPersonalServersAsync().ConfigureAwait(false);
        return response.PersonalServers;
    }

    /// Structured-form import: the API builds the protocol's credential
    /// from these fields.
    public Task CreateFromFormAsync(
        string displayName,
        string protocolName,
        string serverIp,
        int serverPort,
        IReadOnlyDictionary<string, string> parameters)
    {
        // Parameter values are sent as JSON strings. Only server_port is numeric.
        var parametersNode = new JsonObject();
        foreach (var (key, value) in parameters)
            parametersNode[key] = value;

        var body = new JsonObject
        {
            ["input_method"] = "form",
            ["display_name"] = displayName,
            ["protocol"] = protocolName,
            ["server_ip"] = serverIp,
            ["server_port"] = serverPort,
            ["params"] = parametersNode,
        };
        return _api.CreatePersonalServerAsync(body);
    }

    /// qr/file/paste = whatever the user brought (URI, standard WG file
    /// text, Clash/Surge YAML); the API auto-detects or uses
    /// `protocolHint` (sent only for a file import - standard WG and
    /// AWG are byte-for-byte indistinguishable in a .conf).
    public Task CreateFromPasteAsync(
        string displayName,
        string raw,
        string inputMethod,
        string? protocolHint = null)
    {
        var body = new JsonObject
        {
            ["input_method"] = inputMethod,
            ["display_name"] = displayName,
            ["raw"] = raw,
        };
        // The hint is sent only when the method is exactly "file_import". CreateFromRawAsync
        // passes "raw_json", so it never carries one.
        if (inputMethod == "file_import" && protocolHint is not null)
            body["protocol"] = protocolHint;
        return _api.CreatePersonalServerAsync(body);
    }

    // Shorthand that imports the raw text with the `raw_json` input method.
    public Task CreateFromRawAsync(string displayName, string raw)
        => CreateFromPasteAsync(displayName, raw, "raw_json");

    public Task DeleteAsync(int id)
    {
        var body = new JsonObject { ["id"] = id };
        return _api.DeletePersonalServerAsync(body);
    }

    public Task<PersonalServerConnectResponse> ConnectAsync(int id, string deviceOs)
        => _api.ConnectPersonalServerAsync(id, deviceOs);

    // Error code and message are truncated to 60 and 255 characters.
    public Task ReportResultAsync(
        int id,
        int attemptId,
        bool success,
        string? errorCode = null,
        string? errorMessage = null)
    {
        // status is always either "success" or "failed".
        var body = new JsonObject
        {
            ["attempt_id"] = attemptId,
            ["status"] = success ? "success" : "failed",
        };
        // Only null is omitted; an empty errorCode is still sent.
        if (errorCode is not null)
            body["error_code"] = Truncate(errorCode, 60);
        if (errorMessage is not null)
            body["error_message"] = Truncate(errorMessage, 255);
        return _api.ReportPersonalServerResultAsync(id, body);
    }

    /// <summary>
    /// A 300-character message keeps its first 255 characters. Shorter values pass unchanged.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max];
}

// ---- SupportRepository -----------------------------------------------------
//
// Support tickets: list, create, read messages, reply.

public sealed class SupportRepository
{
    private readonly ApexApiService _api;

    public SupportRepository(ApexApiService api)
    {
        _api = api;
    }

    public async Task<List<SupportTicket>> ListTicketsAsync()
        => (await _api.ListTicketsAsync().ConfigureAwait(false)).Tickets;

    public Task CreateTicketAsync(string subject, string message)
    {
        var body = new JsonObject { ["subject"] = subject, ["message"] = message };
        return _api.CreateTicketAsync(body);
    }

    public Task<TicketMessagesResponse> MessagesAsync(int ticketId)
        => _api.TicketMessagesAsync(ticketId);

    public Task ReplyAsync(int ticketId, string message)
    {
        var body = new JsonObject { ["message"] = message };
        return _api.ReplyToTicketAsync(ticketId, body);
    }
}
