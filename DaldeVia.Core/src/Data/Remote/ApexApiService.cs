/*
 * Turns each DaldeVia API operation into a single request through the shared ApiCall client,
 * fixing the route, HTTP verb, response type and auth flag for that operation. Callers build
 * request bodies as JsonObject, and those bodies pass through unchanged. Responses come back as
 * model types, or as a raw JsonElement where no model is used. GET parameters go through Q, which
 * drops null or empty values and escapes names and values before appending a query string. The
 * injected client is the only state the class holds, so its methods do not depend on one another
 * or on call order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldeVia.Core.Data.Model;

namespace DaldeVia.Core.Data.Remote;

/// <summary>
/// Typed surface over the DaldeVia REST API. Public routes
/// (anonymous) are flagged so the shared client never sends the user's JWT to
/// them.
/// </summary>
public sealed class ApexApiService
{
    /// <summary>
    /// Every method forwards to this client with its route, auth flag and the caller's cancellation
    /// token. The service keeps nothing of its own between calls.
    /// </summary>
    private readonly ApiCall _api;

    /// <summary>
    /// The client is stored without a null check. A null client therefore shows up only when the
    /// first method is called, not at construction.
    /// </summary>
    public ApexApiService(ApiCall api)
    {
        _api = api;
    }

    // ---------------------------------------------------------------- Auth
    public Task<SocialSignInResponse> GoogleSignInAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<SocialSignInResponse>("/auth/google", body, auth: false, ct);

    /// <summary>
    /// Same shape as the Google sign-in. The caller supplies the whole body, and both providers
    /// deserialize into the shared SocialSignInResponse.
    /// </summary>
    public Task<SocialSignInResponse> AppleSignInAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<SocialSignInResponse>("/auth/apple", body, auth: false, ct);

    /// <summary>
    /// The route names suggest this pairs with VerifyLoginCodeAsync, but the class does not enforce
    /// any order between the two; each is one independent request.
    /// </summary>
    public Task<RequestLoginCodeResponse> RequestLoginCodeAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<RequestLoginCodeResponse>("/auth/request-login-code", body, auth: false, ct);

    /// <summary>
    /// Adds nothing to the caller's body. Whatever fields the server expects must already be in the
    /// JsonObject.
    /// </summary>
    public Task<VerifyLoginCodeResponse> VerifyLoginCodeAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<VerifyLoginCodeResponse>("/auth/verify-login-code", body, auth: false, ct);

    /// <summary>
    /// Because auth is false, client logs can be posted whether or not a user token exists.
    /// </summary>
    public Task<ClientLogAck> PostClientLogsAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<ClientLogAck>("/logs/client", body, auth: false, ct);

    // ---------------------------------------------------------------- Catalog
    /// <summary>The streaming flag is only sent when a value is given.</summary>
    public Task<BootstrapResponse> GetBootstrapAsync(int? streaming = null, CancellationToken ct = default) =>
        _api.GetAsync<BootstrapResponse>(
            Q("/bootstrap", ("streaming", streaming?.ToString())), auth: true, ct);

    /// <summary>
    /// The same route is used with DELETE by DeleteAccountAsync.
    /// </summary>
    public Task<UserProfile> GetProfileAsync(CancellationToken ct = default) =>
        _api.GetAsync<UserProfile>("/profile", auth: true, ct);

    /// <summary>Filters that are null or empty are left out of the query.</summary>
    public Task<ServerListResponse> ListServersAsync(
        string? country = null, string? protocol = null, int? streaming = null, CancellationToken ct = default) =>
        _api.GetAsync<ServerListResponse>(
            Q("/servers", ("country", country), ("protocol", protocol), ("streaming", streaming?.ToString())),
            auth: true, ct);

    // ---------------------------------------------------------------- Ads
    public Task<AdStatusResponse> AdStatusAsync(string adToken, CancellationToken ct = default) =>
        _api.GetAsync<AdStatusResponse>(
            Q("/ads/status", ("ad_token", adToken)), auth: true, ct);

    /// <summary>
    /// A null body is replaced with an empty JsonObject, so callers may omit it. The client then
    /// receives an empty object rather than null.
    /// </summary>
    public Task<AdTokenResponse> RequestAdTokenAsync(JsonObject? body = null, CancellationToken ct = default) =>
        _api.PostAsync<AdTokenResponse>("/ads/request-token", body ?? new JsonObject(), auth: true, ct);

    // ----------------------------------------------------------------- VPN
    public Task<ConnectResponse> ConnectAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<ConnectResponse>("/vpn/connect", body, auth: true, ct);

    /// <summary>
    /// The response is returned as a raw JsonElement, so callers read any fields themselves. The
    /// same holds for every other JsonElement-returning method below.
    /// </summary>
    public Task<JsonElement> DisconnectAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/vpn/disconnect", body, auth: true, ct);

    /// <summary>
    /// Logout passes an empty object as the body and carries the user token, unlike
    /// DeleteAccountAsync, which passes null.
    /// </summary>
    public Task<JsonElement> LogoutAsync(CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/logout", new JsonObject(), auth: true, ct);

    // ---------------------------------------------------------------- Wallet
    public Task<WalletData> GetWalletAsync(CancellationToken ct = default) =>
        _api.GetAsync<WalletData>("/wallet", auth: true, ct);

    /// <summary>
    /// Purchase verification carries the user token, while the Google sign-in route above does not.
    /// </summary>
    public Task<GoogleVerifyResponse> VerifyGooglePurchaseAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<GoogleVerifyResponse>("/payments/google/verify", body, auth: true, ct);


    // ---------------------------------------------------------------- Web handoff
    public Task<WebHandoffResponse> CreateWebHandoffAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<WebHandoffResponse>("/auth/web-handoff", body, auth: true, ct);

    // --------------------------------------------------------- Password recovery
    public Task<JsonElement> ForgotPasswordAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/forgot-password", body, auth: false, ct);

    /// <summary>
    /// Like ForgotPasswordAsync, this runs with auth false, so it can be called with no signed-in
    /// session.
    /// </summary>
    public Task<JsonElement> ResetPasswordAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/reset-password", body, auth: false, ct);

    // -------------------------------------------------- Verify / set password
    public Task<JsonElement> RequestSetPasswordCodeAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/set-password/request-code", body, auth: true, ct);

    /// <summary>
    /// The set-password pair (request code, then set) both carry the user token, unlike the
    /// forgot/reset pair above.
    /// </summary>
    public Task<JsonElement> SetPasswordAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/set-password", body, auth: true, ct);

    /// <summary>
    /// Resend and verify are independent requests. Nothing here links a resend to the later
    /// verification.
    /// </summary>
    public Task<JsonElement> ResendVerificationEmailAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/verify-email/resend", body, auth: true, ct);

    public Task<JsonElement> VerifyEmailAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/verify-email", body, auth: true, ct);

    /// <summary>
    /// Requesting an email change carries the token, but ConfirmEmailChangeAsync below is sent with
    /// auth false.
    /// </summary>
    public Task<JsonElement> RequestEmailChangeAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/email/request-change", body, auth: true, ct);

    /// <summary>
    /// This is the only call in the verify/email-change group sent with auth false.
    /// </summary>
    public Task<JsonElement> ConfirmEmailChangeAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/email/confirm-change", body, auth: false, ct);

    // --------------------------------------------------- Connection history + DNS filtering
    public Task<ConnectionsResponse> GetConnectionsAsync(int limit = 50, CancellationToken ct = default) =>
        _api.GetAsync<ConnectionsResponse>(
            Q("/connections", ("limit", limit.ToString())), auth: true, ct);

    /// <summary>
    /// GET and POST share this route, and both deserialize into DnsFilteringState.
    /// UpdateDnsFilteringAsync therefore returns the state in the same shape as this read.
    /// </summary>
    public Task<DnsFilteringState> GetDnsFilteringAsync(CancellationToken ct = default) =>
        _api.GetAsync<DnsFilteringState>("/user/dns-filtering", auth: true, ct);

    public Task<DnsFilteringState> UpdateDnsFilteringAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<DnsFilteringState>("/user/dns-filtering", body, auth: true, ct);

    // -------------------------------------------------------- Trusted networks
    public Task<TrustedNetworksResponse> GetTrustedNetworksAsync(CancellationToken ct = default) =>
        _api.GetAsync<TrustedNetworksResponse>("/trusted-networks", auth: true, ct);

    /// <summary>
    /// POST to /trusted-networks adds an entry. RemoveTrustedNetworkAsync sends DELETE to the same
    /// route, identifying the entry in its body rather than in the path.
    /// </summary>
    public Task<TrustedNetwork> AddTrustedNetworkAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<TrustedNetwork>("/trusted-networks", body, auth: true, ct);

    public Task<JsonElement> RemoveTrustedNetworkAsync(JsonObject body, CancellationToken ct = default) =>
        _api.DeleteAsync<JsonElement>("/trusted-networks", body, auth: true, ct);

    // ------------------------------------------------- Server selection + push
    public Task<SelectServerResponse> SelectServerAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<SelectServerResponse>("/vpn/select-server", body, auth: true, ct);

    /// <summary>
    /// Register and unregister share /devices/register and differ only by verb (POST versus DELETE
    /// with a body).
    /// </summary>
    public Task<JsonElement> RegisterPushTokenAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/devices/register", body, auth: true, ct);

    public Task<JsonElement> UnregisterPushTokenAsync(JsonObject body, CancellationToken ct = default) =>
        _api.DeleteAsync<JsonElement>("/devices/register", body, auth: true, ct);

    // ------------------------------------------------------------- Dedicated
    public Task<DedicatedLocationsResponse> GetDedicatedLocationsAsync(CancellationToken ct = default) =>
        _api.GetAsync<DedicatedLocationsResponse>("/dedicated-ips/servers", auth: true, ct);

    /// <summary>
    /// The three dedicated-IP reads hit separate routes with no parameters. Only the order creation
    /// below sends a body.
    /// </summary>
    public Task<MyDedicatedServersResponse> GetMyDedicatedServersAsync(CancellationToken ct = default) =>
        _api.GetAsync<MyDedicatedServersResponse>("/dedicated-ips/mine", auth: true, ct);

    public Task<DedicatedIpOrdersResponse> GetDedicatedIpOrdersAsync(CancellationToken ct = default) =>
        _api.GetAsync<DedicatedIpOrdersResponse>("/dedicated-ips/orders", auth: true, ct);

    public Task<DedicatedIpOrderReceipt> CreateDedicatedIpOrderAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<DedicatedIpOrderReceipt>("/dedicated-ips/orders", body, auth: true, ct);

    /// <summary>
    /// The limit is nullable, so null sends "/payments/my" with no query. By contrast,
    /// GetConnectionsAsync always sends its limit, e.g. "/connections?limit=50" by default; a zero
    /// or negative limit is still sent, because its text is not empty.
    /// </summary>
    public Task<PaymentsResponse> GetMyPaymentsAsync(int? limit = null, CancellationToken ct = default) =>
        _api.GetAsync<PaymentsResponse>(
            Q("/payments/my", ("limit", limit?.ToString())), auth: true, ct);

    // --------------------------------------------------- Sessions / notifications
    public Task<SessionsResponse> GetSessionsAsync(CancellationToken ct = default) =>
        _api.GetAsync<SessionsResponse>("/auth/sessions", auth: true, ct);

    /// <summary>
    /// Sessions are revoked by POST with a body, not by DELETE.
    /// </summary>
    public Task<JsonElement> RevokeSessionAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/sessions/revoke", body, auth: true, ct);

    public Task<NotificationsResponse> GetNotificationsAsync(CancellationToken ct = default) =>
        _api.GetAsync<NotificationsResponse>("/notifications", auth: true, ct);

    /// <summary>
    /// The target notification is identified in the body; the route carries no id.
    /// </summary>
    public Task<JsonElement> MarkNotificationReadAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/notifications/read", body, auth: true, ct);

    // --------------------------------------------------- Settings / account
    public Task<SettingsResponse> GetSettingsAsync(CancellationToken ct = default) =>
        _api.GetAsync<SettingsResponse>("/settings", auth: true, ct);

    /// <summary>
    /// This is the only PUT in the service. It returns the settings in the same shape as
    /// GetSettingsAsync.
    /// </summary>
    public Task<SettingsResponse> UpdateSettingsAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PutAsync<SettingsResponse>("/settings", body, auth: true, ct);

    public Task<JsonElement> ChangePasswordAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/auth/change-password", body, auth: true, ct);

    /// <summary>
    /// Account deletion sends DELETE to the profile route with a null body, leaving it to ApiCall
    /// how a missing body is sent.
    /// </summary>
    public Task<JsonElement> DeleteAccountAsync(CancellationToken ct = default) =>
        _api.DeleteAsync<JsonElement>("/profile", null, auth: true, ct);

    // ------------------------------------------------------------ Plans +
    // Personal Servers + Support. Plans is intentionally sent
    // anonymous; the Personal Servers + support calls carry the user token.
    public Task<PlansResponse> GetPlansAsync(CancellationToken ct = default) =>
        _api.GetAsync<PlansResponse>("/plans", auth: false, ct);

    /// <summary>
    /// Listing personal servers carries the user token, as the section comment notes, while
    /// GetPlansAsync above goes out anonymous.
    /// </summary>
    public Task<PersonalServersResponse> GetPersonalServersAsync(CancellationToken ct = default) =>
        _api.GetAsync<PersonalServersResponse>("/personal-servers", auth: true, ct);

    public Task<JsonElement> CreatePersonalServerAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/personal-servers", body, auth: true, ct);

    /// <summary>
    /// The server is identified in the DELETE body, whereas connect and report-result below put the
    /// id in the path.
    /// </summary>
    public Task<JsonElement> DeletePersonalServerAsync(JsonObject body, CancellationToken ct = default) =>
        _api.DeleteAsync<JsonElement>("/personal-servers", body, auth: true, ct);

    /// <summary>
    /// The id is interpolated into the path unescaped, and device_os goes through Q. For id 7 and
    /// "android" the route is "/personal-servers/7/connect?device_os=android"; a null or empty
    /// deviceOs drops the query.
    /// </summary>
    public Task<PersonalServerConnectResponse> ConnectPersonalServerAsync(
        int id, string deviceOs, CancellationToken ct = default) =>
        _api.GetAsync<PersonalServerConnectResponse>(
            Q($"/personal-servers/{id}/connect", ("device_os", deviceOs)), auth: true, ct);

    /// <summary>
    /// The id goes in the path and the outcome goes in the caller's body. No ordering against
    /// ConnectPersonalServerAsync is enforced here.
    /// </summary>
    public Task<JsonElement> ReportPersonalServerResultAsync(int id, JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>($"/personal-servers/{id}/report-result", body, auth: true, ct);

    public Task<TicketsResponse> ListTicketsAsync(CancellationToken ct = default) =>
        _api.GetAsync<TicketsResponse>("/support/tickets", auth: true, ct);

    public Task<JsonElement> CreateTicketAsync(JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>("/support/tickets", body, auth: true, ct);

    /// <summary>
    /// Reading and replying to a ticket share one route, "/support/tickets/{ticketId}/messages",
    /// split by GET and POST.
    /// </summary>
    public Task<TicketMessagesResponse> TicketMessagesAsync(int ticketId, CancellationToken ct = default) =>
        _api.GetAsync<TicketMessagesResponse>($"/support/tickets/{ticketId}/messages", auth: true, ct);

    public Task<JsonElement> ReplyToTicketAsync(int ticketId, JsonObject body, CancellationToken ct = default) =>
        _api.PostAsync<JsonElement>($"/support/tickets/{ticketId}/messages", body, auth: true, ct);

    /// <summary>
    /// Builds the request path plus an optional query string from name/value pairs, kept in the
    /// order they are passed.
    /// </summary>
    private static string Q(string path, params (string Name, string? Value)[] parameters)
    {
        // Null and empty values are both dropped. Callers can therefore pass optional filters
        // straight through, and an int? converts to null text through ?.ToString().
        var pairs = parameters
            .Where(p => !string.IsNullOrEmpty(p.Value))
            .ToList();
        // With no usable pair the path comes back unchanged, so no bare "?" is appended.
        if (pairs.Count == 0) return path;
        // Both name and value are escaped with EscapeDataString. For example, country "a b" and
        // protocol "x&y" become "country=a%20b&protocol=x%26y", so a value cannot split into extra
        // parameters.
        var query = string.Join("&", pairs.Select(p =>
            Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value!)));
        // Example: Q("/servers", ("country","de"), ("protocol",null), ("streaming","1")) gives
        // "/servers?country=de&streaming=1".
        return path + "?" + query;
    }
}
