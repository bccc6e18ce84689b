// STAND-IN for the DaldeVia REST API, for running and testing the app on a machine that
// cannot reach the real server. Every route ApexApiService calls, over in-memory state, with
// the catalog (servers, plans, dedicated locations) read from catalog.json beside it.
// Errors answer {"code": "...", "message": "..."}, the shape ApiCall parses.
// Stand-ins within the stand-in: e-mail is a line printed to this console; Google's authorize
// and token endpoints are /google/authorize and /google/token; checkout is a billing stand-in
// that always answers unpaid — nothing here upgrades an account.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DaldeVia.StandIn;

public sealed class Account
{
    public int Id;
    public string Email = "";
    public string? FullName;
    public string AuthProvider = "email";
    public string? Password;
    public bool EmailVerified;
    public DateTimeOffset CreatedAt = DateTimeOffset.UtcNow;
    public JsonObject Settings = new()
    {
        ["kill_switch_enabled"] = false, ["auto_connect_enabled"] = false, ["auto_reconnect_enabled"] = true,
        ["auto_reconnect_attempts"] = 3, ["default_protocol"] = "auto", ["send_diagnostics"] = false, ["ad_consent_given"] = false,
    };
    public bool BlockAds, BlockMalware;
    public readonly List<JsonObject> TrustedNetworks = new();
    public readonly List<JsonObject> Notifications = new();
    public readonly List<JsonObject> Connections = new();
    public readonly List<JsonObject> PersonalServers = new();
    public readonly List<JsonObject> Tickets = new();
    public readonly Dictionary<int, List<JsonObject>> TicketMessages = new();
    public (string Code, DateTimeOffset Expires)? PendingSetPasswordCode, PendingVerifyCode;
}

public sealed class Session
{
    public int Id;
    public string Token = "";
    public Account Account = null!;
    public string? DeviceName, DeviceOs, IpAddress;
    public DateTimeOffset LastSeen = DateTimeOffset.UtcNow;
}

public sealed class VpnSession
{
    public string Id = "";
    public Account Account = null!;
    public string DeviceUuid = "";
    public int ServerId;
    public string Protocol = "";
    public DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
}

/// <summary>The stand-in's whole state; tests started in-process may read it (the codes it "mails").</summary>
public sealed class StandInStore
{
    public readonly JsonObject Catalog;
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, VpnSession> VpnSessions = new();
    public readonly Dictionary<string, (string Code, DateTimeOffset Expires)> LoginCodes = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, (string Email, DateTimeOffset Expires)> ResetTokens = new(), EmailChangeTokens = new();
    public readonly Dictionary<string, (string Challenge, string RedirectUri)> GoogleCodes = new();
    public readonly Dictionary<string, string> GoogleIdTokens = new();
    public readonly Dictionary<string, DateTimeOffset> AdTokens = new();
    public int ClientLogEvents;
    private int _nextId = 1;

    public StandInStore(JsonObject catalog) => Catalog = catalog;

    public int NextId() => _nextId++;

    /// <summary>The "e-mail": one line on the console, kept here for in-process readers.</summary>
    public readonly List<string> Outbox = new();

    public void Mail(string to, string what, string value)
    {
        var line = $"[mail] to {to}: {what} {value}";
        Outbox.Add(line);
        Console.WriteLine(line);
    }
}

public sealed class StandInServer
{
    public WebApplication App { get; }
    public StandInStore Store { get; }

    /// <summary>http://127.0.0.1:PORT/api/v1, the base URL the app is pointed at (valid once started).</summary>
    public string BaseUrl => RootUrl + "/api/v1";

    public string RootUrl =>
        App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');

    private StandInServer(WebApplication app, StandInStore store)
    {
        App = app;
        Store = store;
    }

    /// <summary>Builds the server bound to 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static StandInServer Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var catalogPath = Path.Combine(AppContext.BaseDirectory, "catalog.json");
        var store = new StandInStore(JsonNode.Parse(File.ReadAllText(catalogPath))!.AsObject());
        var server = new StandInServer(app, store);
        new Routes(store, app).Map();
        return server;
    }
}

internal sealed class Routes
{
    private readonly StandInStore _s;
    private readonly WebApplication _app;
    private readonly RouteGroupBuilder _api;

    public Routes(StandInStore store, WebApplication app)
    {
        _s = store;
        _app = app;
        _api = app.MapGroup("/api/v1");
    }

    // ------------------------------------------------------------------ plumbing

    private static IResult Ok(JsonNode? body = null) => Results.Text((body ?? new JsonObject { ["ok"] = true }).ToJsonString(), "application/json");

    private static IResult Err(int status, string code, string message) =>
        Results.Text(new JsonObject { ["code"] = code, ["message"] = message }.ToJsonString(), "application/json", statusCode: status);

    private static async Task<JsonObject> BodyAsync(HttpContext ctx)
    {
        if (ctx.Request.ContentLength is null or 0 && !ctx.Request.Headers.TransferEncoding.Any()) return new JsonObject();
        try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private Session? Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        if (!_s.Sessions.TryGetValue(header["Bearer ".Length..], out var session)) return null;
        session.LastSeen = DateTimeOffset.UtcNow;
        return session;
    }

    /// <summary>A route that needs the bearer token this server issued; otherwise 401.</summary>
    private void Authed(string method, string path, Func<HttpContext, Session, JsonObject, IResult> handler) =>
        _api.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx);
            lock (_s)
            {
                var session = Authenticate(ctx);
                return session is null
                    ? Err(401, "unauthorized", "Your session has ended. Please sign in again.")
                    : handler(ctx, session, body);
            }
        });

    private void Open(string method, string path, Func<HttpContext, JsonObject, IResult> handler) =>
        _api.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
        {
            var body = await BodyAsync(ctx);
            lock (_s) return handler(ctx, body);
        });

    private static string? Str(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : body[key]?.ToJsonString();

    private static int? Int(JsonObject body, string key) =>
        body[key] is JsonValue v && (v.TryGetValue<int>(out var i) || (v.TryGetValue<string>(out var s) && int.TryParse(s, out i))) ? i : null;

    private static string Query(HttpContext ctx, string key) => ctx.Request.Query[key].ToString();

    private static string Digits(int count) =>
        string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));

    private static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private static bool IsEmail(string? email) =>
        email is { Length: > 3 } && email.IndexOf('@') is > 0 and var at && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.');

    private JsonArray Servers => _s.Catalog["servers"]!.AsArray();

    private JsonObject? Server(int id) => Servers.Select(n => n!.AsObject()).FirstOrDefault(s => (int)s["id"]! == id);

    private JsonObject ServerJson(JsonObject s)
    {
        var copy = s.DeepClone().AsObject();
        copy["ip_address"] = (string)_s.Catalog["server_ip"]!;
        return copy;
    }

    private bool TrialActive(Account a) =>
        DateTimeOffset.UtcNow < a.CreatedAt.AddDays((int)_s.Catalog["intro_trial_days"]!);

    private JsonObject Profile(Account a) => new()
    {
        ["id"] = a.Id,
        ["full_name"] = a.FullName,
        ["email"] = a.Email,
        ["referral_code"] = "DV" + a.Id.ToString("D5"),
        ["email_verified"] = a.EmailVerified,
        ["auth_provider"] = a.AuthProvider,
        ["has_password"] = a.Password is not null,
        // Nothing in the stand-in takes payment, so every account stays on the free tier.
        ["is_free_tier_user"] = true,
    };

    private JsonObject Ads(Account a) => new()
    {
        ["enabled"] = false,
        ["free_tier_available"] = true,
        ["intro_trial_active"] = TrialActive(a),
        ["intro_trial_ends_at"] = Iso(a.CreatedAt.AddDays((int)_s.Catalog["intro_trial_days"]!)),
        ["intro_trial_expired"] = !TrialActive(a),
    };

    private Account AccountFor(string email, string provider)
    {
        if (_s.Accounts.TryGetValue(email, out var existing)) return existing;
        var account = new Account { Id = _s.NextId(), Email = email, AuthProvider = provider, EmailVerified = provider == "google" };
        account.Notifications.Add(new JsonObject
        {
            ["id"] = _s.NextId(), ["title"] = "Welcome to DaldeVia",
            ["body"] = $"Your {(int)_s.Catalog["intro_trial_days"]!}-day free trial has started.",
            ["is_read"] = false, ["created_at"] = Iso(DateTimeOffset.UtcNow),
        });
        _s.Accounts[email] = account;
        return account;
    }

    private IResult IssueToken(HttpContext ctx, Account account, JsonObject body)
    {
        var session = new Session
        {
            Id = _s.NextId(), Token = RandomToken(), Account = account,
            DeviceName = Str(body, "device_name"), DeviceOs = Str(body, "device_os"),
            IpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
        };
        _s.Sessions[session.Token] = session;
        return Ok(new JsonObject { ["token"] = session.Token, ["user_id"] = account.Id, ["email"] = account.Email });
    }

    private void RevokeAll(Account account)
    {
        foreach (var token in _s.Sessions.Where(kv => kv.Value.Account == account).Select(kv => kv.Key).ToList())
            _s.Sessions.Remove(token);
    }

    private static bool CodeMatches((string Code, DateTimeOffset Expires)? pending, string? code) =>
        pending is { } p && p.Expires > DateTimeOffset.UtcNow && p.Code == code;

    // ------------------------------------------------------------------ routes

    public void Map()
    {
        _api.MapMethods("/health", new[] { "GET", "HEAD" }, () => Ok());
        MapGoogle();
        MapAuth();
        MapAccount();
        MapCatalog();
        MapVpn();
        MapBilling();
        MapUserData();
        MapPersonalServers();
        MapSupport();
    }

    private void MapGoogle()
    {
        // Google's authorize endpoint, without the consent screen: straight back to the app.
        _app.MapGet("/google/authorize", (HttpContext ctx) =>
        {
            var redirect = Query(ctx, "redirect_uri");
            if (!redirect.StartsWith("http://127.0.0.1:", StringComparison.Ordinal) || Query(ctx, "code_challenge_method") != "S256")
                return Results.BadRequest("redirect_uri must be a loopback address and PKCE S256 is required");
            var code = RandomToken();
            lock (_s) _s.GoogleCodes[code] = (Query(ctx, "code_challenge"), redirect);
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(Query(ctx, "state"))}");
        });
        _app.MapPost("/google/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            lock (_s)
            {
                // Google's token endpoint answers errors with the OAuth error and
                // error_description fields. This stub uses the code and message body of the API's
                // own errors instead. It also never checks the client_id or client_secret in the
                // form.
                if (!_s.GoogleCodes.Remove(form["code"].ToString(), out var issued) || issued.RedirectUri != form["redirect_uri"])
                    return Err(400, "invalid_grant", "Unknown or used authorization code.");
                var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (challenge != issued.Challenge) return Err(400, "invalid_grant", "PKCE verification failed.");
                // Google returns a signed JWT as the id_token, but this one is an opaque random
                // string that cannot be decoded or verified. It is only a key into GoogleIdTokens,
                // and /auth/google removes that entry on first use. Every token maps to the same
                // fixed address, so every Google sign-in lands on one account.
                var idToken = "standin." + RandomToken();
                _s.GoogleIdTokens[idToken] = "google.tester@example.com";
                // Google's token response always carries an access_token and expires_in next to
                // the id_token. This answer has only id_token and token_type.
                return Ok(new JsonObject { ["id_token"] = idToken, ["token_type"] = "Bearer" });
            }
        });
    }

    private void MapAuth()
    {
        Open("POST", "/auth/request-login-code", (_, body) =>
        {
            var email = Str(body, "email")?.Trim().ToLowerInvariant();
            if (!IsEmail(email)) return Err(422, "invalid_email", "Please enter a valid email address.");
            var code = Digits(6);
            _s.LoginCodes[email!] = (code, DateTimeOffset.UtcNow.AddMinutes(10));
            _s.Mail(email!, "sign-in code", code);
            return Ok(new JsonObject { ["message"] = "Code sent." });
        });
        Open("POST", "/auth/verify-login-code", (ctx, body) =>
        {
            var email = Str(body, "email")?.Trim().ToLowerInvariant() ?? "";
            if (!_s.LoginCodes.TryGetValue(email, out var pending) || pending.Code != Str(body, "code"))
                return Err(422, "invalid_code", "That code is not valid. Check the latest email we sent and try again.");
            if (pending.Expires <= DateTimeOffset.UtcNow)
                return Err(422, "code_expired", "That code has expired. Request a new one.");
            _s.LoginCodes.Remove(email);
            var account = AccountFor(email, "email");
            account.EmailVerified = true;
            return IssueToken(ctx, account, body);
        });
        Open("POST", "/auth/google", (ctx, body) =>
        {
            if (!_s.GoogleIdTokens.Remove(Str(body, "id_token") ?? "", out var email))
                return Err(401, "invalid_id_token", "Google sign-in could not be verified.");
            return IssueToken(ctx, AccountFor(email, "google"), body);
        });
        Open("POST", "/auth/apple", (_, _) => Err(501, "provider_unavailable", "Sign in with Apple is not available on Windows."));
        Authed("POST", "/auth/logout", (ctx, session, _) =>
        {
            _s.Sessions.Remove(session.Token);
            return Ok();
        });
        Authed("GET", "/auth/sessions", (_, session, _) => Ok(new JsonObject
        {
            ["sessions"] = new JsonArray(_s.Sessions.Values.Where(s => s.Account == session.Account).Select(s => (JsonNode)new JsonObject
            {
                ["session_id"] = s.Id, ["device_name"] = s.DeviceName, ["device_os"] = s.DeviceOs,
                ["ip_address"] = s.IpAddress, ["last_seen"] = Iso(s.LastSeen), ["is_current"] = s == session,
            }).ToArray()),
        }));
        Authed("POST", "/auth/sessions/revoke", (_, session, body) =>
        {
            var target = _s.Sessions.Values.FirstOrDefault(s => s.Account == session.Account && s.Id == Int(body, "session_id"));
            if (target is null) return Err(404, "session_not_found", "That session no longer exists.");
            _s.Sessions.Remove(target.Token);
            return Ok();
        });
        Open("POST", "/logs/client", (_, body) =>
        {
            var count = body["events"] is JsonArray events ? events.Count : 0;
            _s.ClientLogEvents += count;
            return Ok(new JsonObject { ["accepted"] = count, ["logging_enabled"] = true, ["throttled"] = false });
        });
    }

    private void MapAccount()
    {
        Authed("GET", "/profile", (_, session, _) => Ok(Profile(session.Account)));
        Authed("DELETE", "/profile", (_, session, _) =>
        {
            _s.Accounts.Remove(session.Account.Email);
            RevokeAll(session.Account);
            return Ok();
        });
        Authed("POST", "/auth/change-password", (_, session, body) =>
        {
            var a = session.Account;
            if (a.Password is null) return Err(400, "no_password", "This account has no password yet. Set one first.");
            if (a.Password != Str(body, "current_password")) return Err(422, "wrong_password", "Your current password is not correct.");
            if ((Str(body, "new_password") ?? "").Length < 8) return Err(422, "weak_password", "Use at least 8 characters.");
            a.Password = Str(body, "new_password");
            return Ok();
        });
        Authed("POST", "/auth/set-password/request-code", (_, session, _) =>
        {
            var code = Digits(6);
            session.Account.PendingSetPasswordCode = (code, DateTimeOffset.UtcNow.AddMinutes(10));
            _s.Mail(session.Account.Email, "set-password code", code);
            return Ok();
        });
        Authed("POST", "/auth/set-password", (_, session, body) =>
        {
            var a = session.Account;
            if (!CodeMatches(a.PendingSetPasswordCode, Str(body, "code"))) return Err(422, "invalid_code", "That code is not valid or has expired.");
            if ((Str(body, "new_password") ?? "").Length < 8) return Err(422, "weak_password", "Use at least 8 characters.");
            a.Password = Str(body, "new_password");
            a.PendingSetPasswordCode = null;
            return Ok();
        });
        Authed("POST", "/auth/verify-email/resend", (_, session, _) =>
        {
            var code = Digits(6);
            session.Account.PendingVerifyCode = (code, DateTimeOffset.UtcNow.AddMinutes(10));
            _s.Mail(session.Account.Email, "verification code", code);
            return Ok();
        });
        Authed("POST", "/auth/verify-email", (_, session, body) =>
        {
            if (!CodeMatches(session.Account.PendingVerifyCode, Str(body, "code"))) return Err(422, "invalid_code", "That code is not valid or has expired.");
            session.Account.EmailVerified = true;
            session.Account.PendingVerifyCode = null;
            return Ok();
        });
        Authed("POST", "/auth/email/request-change", (_, session, body) =>
        {
            var email = Str(body, "new_email")?.Trim().ToLowerInvariant();
            if (!IsEmail(email)) return Err(422, "invalid_email", "Please enter a valid email address.");
            if (_s.Accounts.ContainsKey(email!)) return Err(409, "email_taken", "That address already belongs to another account.");
            var token = RandomToken();
            _s.EmailChangeTokens[token] = (session.Account.Email + "\n" + email, DateTimeOffset.UtcNow.AddHours(1));
            _s.Mail(email!, "email-change token", token);
            return Ok();
        });
        Open("POST", "/auth/email/confirm-change", (_, body) =>
        {
            if (!_s.EmailChangeTokens.Remove(Str(body, "token") ?? "", out var pending) || pending.Expires <= DateTimeOffset.UtcNow)
                return Err(422, "invalid_token", "That link is not valid or has expired.");
            var (from, to) = (pending.Email.Split('\n')[0], pending.Email.Split('\n')[1]);
            if (!_s.Accounts.Remove(from, out var account)) return Err(404, "account_not_found", "That account no longer exists.");
            account.Email = to;
            account.EmailVerified = true;
            _s.Accounts[to] = account;
            return Ok();
        });
        Open("POST", "/auth/forgot-password", (_, body) =>
        {
            var email = Str(body, "email")?.Trim().ToLowerInvariant() ?? "";
            if (_s.Accounts.ContainsKey(email))
            {
                var token = RandomToken();
                _s.ResetTokens[token] = (email, DateTimeOffset.UtcNow.AddHours(1));
                _s.Mail(email, "password-reset token", token);
            }
            return Ok(); // the same answer either way: no account enumeration
        });
        Open("POST", "/auth/reset-password", (_, body) =>
        {
            if (!_s.ResetTokens.Remove(Str(body, "token") ?? "", out var pending) || pending.Expires <= DateTimeOffset.UtcNow
                || !_s.Accounts.TryGetValue(pending.Email, out var account))
                return Err(422, "invalid_token", "That reset link is not valid or has expired.");
            if ((Str(body, "password") ?? "").Length < 8) return Err(422, "weak_password", "Use at least 8 characters.");
            account.Password = Str(body, "password");
            RevokeAll(account);
            return Ok();
        });
    }

    private void MapCatalog()
    {
        Authed("GET", "/bootstrap", (ctx, session, _) => Ok(new JsonObject
        {
            ["profile"] = Profile(session.Account),
            ["settings"] = session.Account.Settings.DeepClone(),
            ["servers"] = ServerList(ctx),
            ["ads"] = Ads(session.Account),
            ["app_update"] = _s.Catalog["app_update"]!.DeepClone(),
            ["client_logging_enabled"] = true,
        }));
        Authed("GET", "/servers", (ctx, _, _) => Ok(new JsonObject { ["servers"] = ServerList(ctx) }));
        Open("GET", "/plans", (_, _) => Ok(new JsonObject { ["plans"] = _s.Catalog["plans"]!.DeepClone() }));
        Authed("POST", "/vpn/select-server", (_, _, body) =>
        {
            var protocol = Str(body, "protocol");
            var best = Servers.Select(n => n!.AsObject())
                .Where(s => Str(body, "country") is not { } c || string.Equals((string?)s["country_code"], c, StringComparison.OrdinalIgnoreCase))
                .Where(s => protocol is null || ((string)s["protocols"]!).Split(',').Contains(protocol))
                .OrderBy(s => (int)s["load_percent"]!).FirstOrDefault();
            return best is null ? Err(404, "no_server", "No server matches that choice.") : Ok(new JsonObject { ["server"] = ServerJson(best) });
        });
    }

    /// <summary>The catalog's servers, filtered by the query's country, protocol and streaming flag.</summary>
    private JsonArray ServerList(HttpContext ctx)
    {
        var country = Query(ctx, "country");
        var protocol = Query(ctx, "protocol");
        var streaming = Query(ctx, "streaming") is "1" or "true";
        return new JsonArray(Servers.Select(n => n!.AsObject())
            .Where(s => !streaming || (bool)s["is_streaming"]!)
            .Where(s => country.Length == 0 || string.Equals((string?)s["country_code"], country, StringComparison.OrdinalIgnoreCase))
            .Where(s => protocol.Length == 0 || ((string)s["protocols"]!).Split(',').Contains(protocol))
            .Select(s => (JsonNode)ServerJson(s)).ToArray());
    }

    private void MapVpn()
    {
        Authed("POST", "/ads/request-token", (_, _, _) =>
        {
            var token = RandomToken();
            _s.AdTokens[token] = DateTimeOffset.UtcNow.AddMinutes(5);
            return Ok(new JsonObject { ["ad_token"] = token, ["min_watch_seconds"] = 30, ["expires_in"] = 300 });
        });
        // No ad network stands behind the stand-in, so no ad is ever reported watched.
        Authed("GET", "/ads/status", (ctx, _, _) => Ok(new JsonObject
        {
            ["completed"] = false, ["verified_by_network"] = false,
            ["expired"] = !_s.AdTokens.TryGetValue(Query(ctx, "ad_token"), out var until) || until <= DateTimeOffset.UtcNow,
        }));
        Authed("POST", "/vpn/connect", (_, session, body) =>
        {
            var account = session.Account;
            var server = Server(Int(body, "server_id") ?? -1);
            if (server is null) return Err(404, "server_not_found", "That server is no longer available.");
            var protocol = Str(body, "protocol") ?? "";
            if (!((string)server["protocols"]!).Split(',').Contains(protocol))
                return Err(422, "protocol_unavailable", $"{server["name"]} does not offer {protocol}.");
            if (!TrialActive(account))
                return Err(403, "intro_trial_expired", "Your free trial has ended. Choose a plan to keep connecting.");
            var device = Str(body, "device_uuid") ?? "";
            var devices = _s.VpnSessions.Values.Where(v => v.Account == account).Select(v => v.DeviceUuid).Distinct().ToList();
            if (!devices.Contains(device) && devices.Count >= (int)_s.Catalog["free_device_limit"]!)
                return Err(403, "device_limit_reached", "You have reached the device limit for your plan.");
            var vpn = new VpnSession { Id = Guid.NewGuid().ToString(), Account = account, DeviceUuid = device, ServerId = (int)server["id"]!, Protocol = protocol };
            _s.VpnSessions[vpn.Id] = vpn;
            var ip = (string)_s.Catalog["server_ip"]!;
            return Ok(new JsonObject
            {
                ["session_id"] = vpn.Id,
                ["client_config"] = ClientConfig(protocol, ip, (int)_s.Catalog["ports"]![protocol]!, account),
                ["speed_limit_kbps"] = 0,
                ["server_ip"] = ip,
                ["assigned_ip"] = "10.70.0." + (2 + _s.VpnSessions.Count % 250),
            });
        });
        Authed("POST", "/vpn/disconnect", (_, session, body) =>
        {
            if (!_s.VpnSessions.TryGetValue(Str(body, "session_id") ?? "", out var vpn) || vpn.Account != session.Account)
                return Err(404, "session_not_found", "That VPN session is not open.");
            _s.VpnSessions.Remove(vpn.Id);
            session.Account.Connections.Insert(0, new JsonObject
            {
                ["session_id"] = vpn.Id,
                ["server_name"] = (string?)Server(vpn.ServerId)?["name"],
                ["protocol"] = vpn.Protocol,
                ["connected_at"] = Iso(vpn.StartedAt),
                ["disconnected_at"] = Iso(DateTimeOffset.UtcNow),
                ["bytes_sent"] = body["bytes_sent"]?.DeepClone() ?? 0,
                ["bytes_received"] = body["bytes_received"]?.DeepClone() ?? 0,
                ["disconnect_reason"] = Str(body, "disconnect_reason"),
            });
            return Ok();
        });
        Authed("GET", "/connections", (ctx, session, _) => Ok(new JsonObject
        {
            ["connections"] = new JsonArray(session.Account.Connections
                .Take(int.TryParse(Query(ctx, "limit"), out var l) ? l : 50).Select(c => (JsonNode)c.DeepClone()).ToArray()),
        }));
    }

    /// <summary>client_config in the shape each tunnel controller reads, with fresh keys and secrets.</summary>
    private JsonObject ClientConfig(string protocol, string host, int port, Account account)
    {
        string Key() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var config = new JsonObject { ["host"] = host, ["port"] = port };
        switch (protocol)
        {
            case "wireguard":
                config["conf"] = $"[Interface]\nPrivateKey = {Key()}\nAddress = 10.70.0.{2 + _s.VpnSessions.Count % 250}/32\nDNS = 10.70.0.1\n\n" +
                                 $"[Peer]\nPublicKey = {Key()}\nPresharedKey = {Key()}\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = {host}:{port}\n";
                break;
            case "shadowsocks":
                config["method"] = "chacha20-ietf-poly1305";
                config["password"] = (string)_s.Catalog["shadowsocks_password"]!;
                break;
            case "xray":
                config["uuid"] = Guid.NewGuid().ToString();
                config["reality_pbk"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                config["short_id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                config["sni"] = "www.example.com";
                config["flow"] = "xtls-rprx-vision";
                break;
            case "hysteria2":
                config["password"] = RandomToken();
                config["sni"] = "hy2.daldevia.example";
                break;
            case "apexcore":
                config["username"] = "u" + account.Id;
                config["private_key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
                config["host_key_fingerprint"] = "SHA256:" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=');
                break;
            case "ikev2_ipsec":
                config = new JsonObject
                {
                    ["server"] = host, ["username"] = "u" + account.Id, ["password"] = RandomToken(),
                    ["remote_identifier"] = "vpn.daldevia.example",
                    ["ca_cert"] = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)) + "\n-----END CERTIFICATE-----\n",
                };
                break;
        }
        return config;
    }

    private void MapBilling()
    {
        Authed("GET", "/wallet", (_, _, _) => Ok(new JsonObject { ["balance"] = 0.0, ["transactions"] = new JsonArray() }));
        Authed("GET", "/payments/my", (_, _, _) => Ok(new JsonObject { ["payments"] = new JsonArray() }));
        Authed("POST", "/payments/google/verify", (_, _, _) =>
            Err(402, "purchase_not_verified", "The purchase could not be verified."));
        Authed("POST", "/auth/web-handoff", (ctx, _, body) => Ok(new JsonObject
        {
            ["url"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/checkout?next={Uri.EscapeDataString(Str(body, "next") ?? "/checkout")}",
            ["expires_in"] = 90,
        }));
        _app.MapGet("/checkout", () => Results.Content(
            "<html><body><h1>DaldeVia checkout (stand-in)</h1><p>The payment was not made: this stand-in takes no payments.</p></body></html>",
            "text/html"));
        Authed("GET", "/dedicated-ips/servers", (_, _, _) => Ok(new JsonObject { ["locations"] = _s.Catalog["dedicated_locations"]!.DeepClone() }));
        Authed("GET", "/dedicated-ips/mine", (_, _, _) => Ok(new JsonObject { ["servers"] = new JsonArray() }));
        Authed("GET", "/dedicated-ips/orders", (_, _, _) => Ok(new JsonObject { ["orders"] = new JsonArray() }));
        // An order needs a paid payment, and the stand-in never records one.
        Authed("POST", "/dedicated-ips/orders", (_, _, _) =>
            Err(402, "payment_required", "That payment has not been completed."));
        Authed("POST", "/devices/register", (_, _, body) =>
            Str(body, "apns_token") is { Length: > 0 } ? Ok() : Err(422, "invalid_token", "A push token is required."));
        Authed("DELETE", "/devices/register", (_, _, _) => Ok());
    }

    private void MapUserData()
    {
        Authed("GET", "/settings", (_, session, _) => Ok(new JsonObject { ["settings"] = session.Account.Settings.DeepClone() }));
        Authed("PUT", "/settings", (_, session, body) =>
        {
            foreach (var (key, value) in body)
                if (session.Account.Settings.ContainsKey(key)) session.Account.Settings[key] = value?.DeepClone();
            return Ok(new JsonObject { ["settings"] = session.Account.Settings.DeepClone() });
        });
        Authed("GET", "/user/dns-filtering", (_, session, _) => Ok(Dns(session.Account)));
        Authed("POST", "/user/dns-filtering", (_, session, body) =>
        {
            if (body["block_ads"] is JsonValue ads) session.Account.BlockAds = ads.GetValue<bool>();
            if (body["block_malware"] is JsonValue malware) session.Account.BlockMalware = malware.GetValue<bool>();
            return Ok(Dns(session.Account));
        });
        Authed("GET", "/trusted-networks", (_, session, _) => Ok(new JsonObject
        {
            ["trusted_networks"] = new JsonArray(session.Account.TrustedNetworks.Select(n => (JsonNode)n.DeepClone()).ToArray()),
        }));
        Authed("POST", "/trusted-networks", (_, session, body) =>
        {
            var ssid = Str(body, "ssid")?.Trim() ?? "";
            if (ssid.Length == 0) return Err(422, "invalid_ssid", "Enter the network's name.");
            if (session.Account.TrustedNetworks.Any(n => (string)n["ssid"]! == ssid)) return Err(409, "duplicate_ssid", "That network is already trusted.");
            var network = new JsonObject { ["id"] = _s.NextId(), ["ssid"] = ssid };
            session.Account.TrustedNetworks.Add(network);
            return Ok(network.DeepClone());
        });
        Authed("DELETE", "/trusted-networks", (_, session, body) =>
            session.Account.TrustedNetworks.RemoveAll(n => (int)n["id"]! == Int(body, "id")) > 0
                ? Ok() : Err(404, "not_found", "That network is not in your list."));
        Authed("GET", "/notifications", (_, session, _) => Ok(new JsonObject
        {
            ["notifications"] = new JsonArray(session.Account.Notifications.Select(n => (JsonNode)n.DeepClone()).ToArray()),
        }));
        Authed("POST", "/notifications/read", (_, session, body) =>
        {
            var n = session.Account.Notifications.FirstOrDefault(x => (int)x["id"]! == Int(body, "id"));
            if (n is null) return Err(404, "not_found", "That notification no longer exists.");
            n["is_read"] = true;
            return Ok();
        });
    }

    private static JsonObject Dns(Account a) => new() { ["block_ads"] = a.BlockAds, ["block_malware"] = a.BlockMalware };

    private void MapPersonalServers()
    {
        Authed("GET", "/personal-servers", (_, session, _) => Ok(new JsonObject
        {
            ["personal_servers"] = new JsonArray(session.Account.PersonalServers.Select(p =>
            {
                var row = p.DeepClone().AsObject();
                row.Remove("params");
                return (JsonNode)row;
            }).ToArray()),
        }));
        Authed("POST", "/personal-servers", (_, session, body) =>
        {
            var name = Str(body, "display_name")?.Trim() ?? "";
            if (name.Length == 0) return Err(422, "invalid_name", "Give the server a name.");
            var parsed = Str(body, "input_method") == "form"
                ? FromForm(body)
                : PersonalConfigParser.Parse(Str(body, "raw") ?? "", Str(body, "protocol"));
            if (parsed is null) return Err(422, "unrecognized_config", "That configuration could not be read. Check it and try again.");
            parsed["id"] = _s.NextId();
            parsed["display_name"] = name;
            parsed["is_default"] = session.Account.PersonalServers.Count == 0;
            session.Account.PersonalServers.Add(parsed);
            return Ok(new JsonObject { ["id"] = parsed["id"]!.DeepClone() });
        });
        Authed("DELETE", "/personal-servers", (_, session, body) =>
            session.Account.PersonalServers.RemoveAll(p => (int)p["id"]! == Int(body, "id")) > 0
                ? Ok() : Err(404, "not_found", "That server is no longer in your list."));
        Authed("GET", "/personal-servers/{id:int}/connect", (ctx, session, _) =>
        {
            var p = session.Account.PersonalServers.FirstOrDefault(x => (int)x["id"]! == int.Parse((string)ctx.Request.RouteValues["id"]!));
            if (p is null) return Err(404, "not_found", "That server is no longer in your list.");
            var attempt = _s.NextId();
            p["last_attempt_id"] = attempt;
            var answer = p.DeepClone().AsObject();
            answer["attempt_id"] = attempt;
            return Ok(answer);
        });
        Authed("POST", "/personal-servers/{id:int}/report-result", (ctx, session, body) =>
        {
            var p = session.Account.PersonalServers.FirstOrDefault(x => (int)x["id"]! == int.Parse((string)ctx.Request.RouteValues["id"]!));
            if (p is null || (int?)p["last_attempt_id"] != Int(body, "attempt_id")) return Err(404, "not_found", "Unknown connect attempt.");
            p["last_result"] = Str(body, "status");
            p["last_error"] = Str(body, "error_message");
            return Ok();
        });
    }

    private static JsonObject? FromForm(JsonObject body)
    {
        var protocol = Str(body, "protocol");
        var ip = Str(body, "server_ip");
        if (protocol is null || string.IsNullOrWhiteSpace(ip) || Int(body, "server_port") is not { } port) return null;
        var fields = body["params"]?.DeepClone().AsObject() ?? new JsonObject();
        // The credential the controllers read as client_config: WireGuard a wg-quick conf built from
        // the form's keys, Shadowsocks the form's only cipher. The other forms already carry theirs.
        if (protocol == "wireguard")
            fields["conf"] = $"[Interface]\nPrivateKey = {Str(fields, "privkey")}\nAddress = {Str(fields, "ip")}\n"
                + (Str(fields, "dns") is { } dns ? $"DNS = {dns}\n" : "")
                + $"\n[Peer]\nPublicKey = {Str(fields, "pubkey")}\n"
                + (Str(fields, "psk") is { } psk ? $"PresharedKey = {psk}\n" : "")
                + $"AllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = {ip}:{port}\n";
        if (protocol == "shadowsocks") fields["method"] = "chacha20-ietf-poly1305";
        return new JsonObject
        {
            ["protocol"] = protocol, ["server_ip"] = ip, ["server_port"] = port,
            ["params"] = fields,
        };
    }

    private void MapSupport()
    {
        Authed("GET", "/support/tickets", (_, session, _) => Ok(new JsonObject
        {
            ["tickets"] = new JsonArray(session.Account.Tickets.Select(t => (JsonNode)t.DeepClone()).ToArray()),
        }));
        Authed("POST", "/support/tickets", (_, session, body) =>
        {
            var subject = Str(body, "subject")?.Trim() ?? "";
            var message = Str(body, "message")?.Trim() ?? "";
            if (subject.Length == 0 || message.Length == 0) return Err(422, "invalid_ticket", "Add a subject and a message.");
            var now = Iso(DateTimeOffset.UtcNow);
            var ticket = new JsonObject { ["id"] = _s.NextId(), ["subject"] = subject, ["status"] = "open", ["created_at"] = now, ["last_message_at"] = now };
            session.Account.Tickets.Insert(0, ticket);
            session.Account.TicketMessages[(int)ticket["id"]!] = new() { Message("user", message) };
            return Ok(new JsonObject { ["id"] = ticket["id"]!.DeepClone() });
        });
        Authed("GET", "/support/tickets/{id:int}/messages", (ctx, session, _) =>
            session.Account.TicketMessages.TryGetValue(int.Parse((string)ctx.Request.RouteValues["id"]!), out var messages)
                ? Ok(new JsonObject { ["messages"] = new JsonArray(messages.Select(m => (JsonNode)m.DeepClone()).ToArray()) })
                : Err(404, "not_found", "That ticket does not exist."));
        Authed("POST", "/support/tickets/{id:int}/messages", (ctx, session, body) =>
        {
            var id = int.Parse((string)ctx.Request.RouteValues["id"]!);
            var message = Str(body, "message")?.Trim() ?? "";
            if (!session.Account.TicketMessages.TryGetValue(id, out var messages)) return Err(404, "not_found", "That ticket does not exist.");
            if (message.Length == 0) return Err(422, "invalid_message", "Write a message first.");
            messages.Add(Message("user", message));
            session.Account.Tickets.First(t => (int)t["id"]! == id)["last_message_at"] = Iso(DateTimeOffset.UtcNow);
            return Ok();
        });
    }

    private JsonObject Message(string sender, string body) =>
        new() { ["id"] = _s.NextId(), ["sender"] = sender, ["body"] = body, ["created_at"] = Iso(DateTimeOffset.UtcNow) };
}
