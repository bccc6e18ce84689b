// STAND-IN part of the API stand-in: reads the configs a user imports as a personal server
// (WireGuard .conf text, ss://, vless:// and hysteria2:// links, or raw JSON) into the
// protocol, address and params the tunnel controllers read as client_config.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace DaldeVia.StandIn;

internal static class PersonalConfigParser
{
    /// <summary>{protocol, server_ip, server_port, params}, or null when the text is not a known config.</summary>
    public static JsonObject? Parse(string raw, string? protocolHint)
    {
        raw = raw.Trim();
        try
        {
            if (raw.StartsWith('{')) return FromJson(raw);
            if (raw.Contains("[Interface]", StringComparison.OrdinalIgnoreCase)) return FromWireGuard(raw, protocolHint);
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return null;
            return uri.Scheme switch
            {
                "ss" => FromShadowsocks(raw),
                "vless" => FromVless(uri),
                "hysteria2" or "hy2" => Result("hysteria2", uri.Host, uri.Port, new JsonObject
                {
                    ["password"] = Uri.UnescapeDataString(uri.UserInfo),
                    ["sni"] = HttpUtility.ParseQueryString(uri.Query)["sni"] ?? uri.Host,
                }),
                _ => null,
            };
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static JsonObject? Result(string protocol, string host, int port, JsonObject parameters) =>
        host.Length == 0 || port <= 0
            ? null
            : new JsonObject { ["protocol"] = protocol, ["server_ip"] = host.Trim('[', ']'), ["server_port"] = port, ["params"] = parameters };

    private static JsonObject? FromJson(string raw)
    {
        var json = JsonNode.Parse(raw)!.AsObject();
        return Result((string)json["protocol"]!, (string)json["server_ip"]!, (int)json["server_port"]!,
            json["params"]?.DeepClone().AsObject() ?? new JsonObject());
    }

    private static JsonObject? FromWireGuard(string conf, string? protocolHint)
    {
        var endpoint = conf.Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1].Trim();
        if (endpoint is null) return null;
        var colon = endpoint.LastIndexOf(':');
        return Result(protocolHint ?? "wireguard", endpoint[..colon], int.Parse(endpoint[(colon + 1)..]), new JsonObject { ["conf"] = conf });
    }

    /// <summary>SIP002 (ss://base64(method:password)@host:port) or the legacy ss://base64(method:password@host:port).</summary>
    private static JsonObject? FromShadowsocks(string raw)
    {
        var body = raw["ss://".Length..].Split('#')[0];
        string userInfo, hostPort;
        if (body.Contains('@'))
        {
            var at = body.LastIndexOf('@');
            userInfo = body[..at].Contains(':') ? Uri.UnescapeDataString(body[..at]) : Base64(body[..at]);
            hostPort = body[(at + 1)..].Split('?', '/')[0];
        }
        else
        {
            var decoded = Base64(body);
            var at = decoded.LastIndexOf('@');
            userInfo = decoded[..at];
            hostPort = decoded[(at + 1)..];
        }
        var colon = hostPort.LastIndexOf(':');
        var methodEnd = userInfo.IndexOf(':');
        return Result("shadowsocks", hostPort[..colon], int.Parse(hostPort[(colon + 1)..]), new JsonObject
        {
            ["method"] = userInfo[..methodEnd],
            ["password"] = userInfo[(methodEnd + 1)..],
        });
    }

    private static JsonObject? FromVless(Uri uri)
    {
        var q = HttpUtility.ParseQueryString(uri.Query);
        return Result("xray", uri.Host, uri.Port, new JsonObject
        {
            ["uuid"] = Uri.UnescapeDataString(uri.UserInfo),
            ["reality_pbk"] = q["pbk"] ?? "",
            ["short_id"] = q["sid"] ?? "",
            ["sni"] = q["sni"] ?? uri.Host,
            ["flow"] = q["flow"] ?? "",
        });
    }

    private static string Base64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
    }
}
