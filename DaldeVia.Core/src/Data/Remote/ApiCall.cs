using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Local;

namespace DaldeVia.Core.Data.Remote;

/// <summary>
/// The shared HTTP client under <see cref="ApexApiService"/>: JSON in and out, the stored
/// bearer token on routes flagged <c>auth</c>, and every non-2xx answer turned into a typed
/// exception. Error bodies have one shape, <c>{"code": "device_limit_reached", "message": "…"}</c>;
/// a 401 is <see cref="ApiUnauthorizedException"/>, anything else <see cref="ApiServerException"/>.
/// </summary>
public sealed class ApiCall
{
    /// <summary>
    /// On timeout, HttpClient throws TaskCanceledException rather than an ApiServerException.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly TokenStore _tokenStore;

    private ApiCall(HttpClient http, string baseUrl, TokenStore tokenStore)
    {
        _http = http;
        // Paths must start with "/". A base ending "api/" plus "/servers" gives "api/servers".
        _baseUrl = baseUrl.TrimEnd('/');
        _tokenStore = tokenStore;
    }

    public static ApiCall Create(string baseUrl, TokenStore tokenStore) =>
        new(new HttpClient { Timeout = RequestTimeout }, baseUrl, tokenStore);

    public Task<T> GetAsync<T>(string path, bool auth, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Get, path, null, auth, ct);

    public Task<T> PostAsync<T>(string path, JsonObject? body, bool auth, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Post, path, body, auth, ct);

    public Task<T> PutAsync<T>(string path, JsonObject? body, bool auth, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Put, path, body, auth, ct);

    public Task<T> DeleteAsync<T>(string path, JsonObject? body, bool auth, CancellationToken ct = default) =>
        SendAsync<T>(HttpMethod.Delete, path, body, auth, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, JsonObject? body, bool auth, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // With no stored token the request goes out without Authorization, and a protected route
        // answers 401.
        if (auth && _tokenStore.ReadToken() is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so that error responses can supply their code
        // and message.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            ApexLog.D("ApiCall", $"{method} {path} -> 401");
            // A 401 keeps only the message; its code is ignored.
            throw new ApiUnauthorizedException(ReadError(text).Message);
        }
        if (!response.IsSuccessStatusCode)
        {
            var (code, message) = ReadError(text);
            ApexLog.D("ApiCall", $"{method} {path} -> {(int)response.StatusCode} {code}");
            throw new ApiServerException((int)response.StatusCode, code, message);
        }
        // An empty 2xx body yields default(T), which is null for reference types.
        if (string.IsNullOrWhiteSpace(text)) return default!;
        // No options are passed, so property names match case-sensitively. Only the
        // JsonPropertyName attributes and property-level converters shape the result.
        return JsonSerializer.Deserialize<T>(text)!;
    }

    /// <summary>Reads <c>code</c> and <c>message</c> from an error body; a body that is not
    /// that JSON leaves both null.</summary>
    private static (string? Code, string? Message) ReadError(string text)
    {
        try
        {
            // A code or message that is not a JSON string throws here and leaves both values null,
            // even if the other field was readable.
            if (JsonNode.Parse(text) is JsonObject error)
                return (error["code"]?.GetValue<string>(), error["message"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
        return (null, null);
    }
}

/// <summary>A non-2xx answer other than 401: the HTTP status plus the error body's code and message.</summary>
public class ApiServerException : Exception
{
    public int Status { get; }
    public string? Code { get; }
    public string? ServerMessage { get; }

    /// <summary>
    /// With no message, the text names the status, for example "The server answered 503."
    /// </summary>
    public ApiServerException(int status, string? code, string? serverMessage)
        : base(serverMessage ?? $"The server answered {status}.")
    {
        Status = status;
        Code = code;
        ServerMessage = serverMessage;
    }
}

/// <summary>A 401: the bearer token is missing, revoked or expired.</summary>
public sealed class ApiUnauthorizedException : Exception
{
    public ApiUnauthorizedException(string? message = null)
        : base(message ?? "The session is no longer valid.") { }
}
