/*
 * A WinUI control that adds personal servers, either from pasted config text or from a form whose
 * fields depend on the chosen protocol, and lists the saved servers with a remove action. The
 * screen's state lives in private fields. Tab changes, protocol changes, saves and loads call
 * Render, which clears the root panel and rebuilds every control from those fields. Keystrokes
 * only replace the Save button inside _saveHost. Saving calls the repository's paste or form
 * create method, then LoadAsync refetches the list and renders again. The constructor starts the
 * first load without awaiting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace DaldeVia.App.Views;

/// <summary>
/// Import a personal server, by pasting a config or filling the form in by hand.
/// Paste handles a JSON/URI/file-shaped payload; manual entry builds one of the five
/// supported backends directly. Either way it ends at PersonalServerRepository.
/// </summary>
public sealed class ImportConfigScreen : UserControl
{
    /// <summary>
    /// Key is both the lookup key in _fields and the name sent in the filled map. Secure masks the
    /// input, and Required is what CanSave checks, so optional fields pass false.
    /// </summary>
    private sealed record FieldSpec(string Key, string Label, bool Secure, bool Required = true);
    /// <summary>
    /// BackendValue is the protocol string sent to CreateFromFormAsync, and DefaultPortFor and the
    /// SSH key check match on it. Note, when not null, is shown above the form.
    /// </summary>
    private sealed record ManualProtocol(string Display, string BackendValue, List<FieldSpec> Fields, string? Note = null);

    /// <summary>
    /// List order sets the tag order, and Protocols[0] is the initial manual choice. IKEv2 has no
    /// port field, so its port always comes from DefaultPortFor.
    /// </summary>
    private static readonly List<ManualProtocol> Protocols = new()
    {
        new("WireGuard", "wireguard", new() { new("server","Server Address",false), new("port","Port",false), new("privkey","Private Key",true), new("pubkey","Server Public Key",false), new("ip","Client IP (e.g. 10.0.0.2/32)",false), new("dns","DNS (optional)",false,false), new("psk","Pre-shared Key (optional)",true,false) }),
        new("Shadowsocks", "shadowsocks", new() { new("server","Server Address",false), new("port","Port",false), new("password","Password",true) }, "Encryption: chacha20-ietf-poly1305 (the only cipher this app supports)."),
        new("Xray", "xray", new() { new("server","Server Address",false), new("port","Port",false), new("uuid","UUID",false), new("reality_pbk","REALITY Public Key",false), new("short_id","REALITY Short ID",false), new("sni","SNI / Server Name",false), new("flow","Flow (optional, e.g. xtls-rprx-vision)",false,false) }, "VLESS over TCP with REALITY only. WebSocket, gRPC and VMess aren't supported."),
        new("IKEv2", "ikev2_ipsec", new() { new("server","Server Address",false), new("username","Username",false), new("password","Password",true), new("remote_identifier","Remote ID (optional)",false,false), new("ca_cert","CA Certificate (PEM)",false) }, "Requires the server's CA certificate. Pre-shared-key IKEv2 isn't supported."),
        new("SSH", "apexcore", new() { new("server","Server Address",false), new("port","Port",false), new("username","SSH Username",false), new("private_key","Private Key (base64, 64-byte Ed25519)",true), new("host_key_fingerprint","Host Key Fingerprint",false), new("ipv4","Client IP (optional)",false,false) }, "Key-based auth only. The key must be a raw 64-byte Ed25519 secret key in base64 — an OpenSSH id_ed25519 file won't work. The host fingerprint is required: without it the host can't be verified."),
    };

    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
    private readonly double _scale;
    private readonly StackPanel _root = new();

    /// <summary>
    /// Selects which section Render builds and which rule CanSave applies.
    /// </summary>
    private int _tab; // 0 = paste, 1 = manual
    private string _displayName = "";
    private string _pastedConfig = "";
    private ManualProtocol _manual = Protocols[0];
    /// <summary>
    /// Holds only the keys the user has typed into. Get treats a missing key as "", and the
    /// dictionary is cleared on a protocol switch and after a successful save.
    /// </summary>
    private readonly Dictionary<string, string> _fields = new();
    private bool _saving;
    private string? _saveError;
    private List<PersonalServer> _servers = new();
    private bool _loading = true;
    /// <summary>
    /// When set, the saved list shows this message in place of the servers.
    /// </summary>
    private string? _loadError;
    // Holds the Save button so typing can re-decide it without rebuilding the fields.
    private readonly ContentControl _saveHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    public ImportConfigScreen(double scale)
    {
        // A non-positive scale falls back to 1, so the scaled font sizes never become zero or
        // negative.
        _scale = scale <= 0 ? 1 : scale;
        Content = _root;
        // Discarded task; failures from ListAsync are caught inside LoadAsync.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Renders first so the spinner appears while the list is fetched. ConfigureAwait(true)
        // keeps the continuation on the UI thread, which the following Render needs because it
        // touches controls.
        _loading = true; _loadError = null; Render();
        try { _servers = await ServiceLocator.PersonalServerRepository.ListAsync().ConfigureAwait(true); }
        catch { _loadError = "Could not load your saved servers."; }
        _loading = false; Render();
    }

    /// <summary>
    /// Decides whether Save is enabled; the name is required on both tabs.
    /// </summary>
    private bool CanSave()
    {
        if (string.IsNullOrWhiteSpace(_displayName)) return false;
        if (_tab == 0) return !string.IsNullOrWhiteSpace(_pastedConfig);
        // For example, WireGuard needs server, port, privkey, pubkey and ip to be non-blank, while
        // dns and psk may stay empty.
        return !_manual.Fields.Where(f => f.Required).Any(f => string.IsNullOrWhiteSpace(Get(f.Key)));
    }

    private string Get(string key) => _fields.TryGetValue(key, out var v) ? v : "";

    private void Render()
    {
        // Everything is rebuilt, so rebuilt controls take their text back from the state fields,
        // and focus is lost. That is why text callbacks avoid calling Render.
        _root.Children.Clear();
        _root.Spacing = 20;

        var pill = new PillToggleRow { Scale = _scale, HorizontalAlignment = HorizontalAlignment.Left };
        pill.SetItems(new List<PillToggleItem>
        {
            new("Paste Config", _tab == 0, () => { _tab = 0; Render(); }),
            new("Manual Entry", _tab == 1, () => { _tab = 1; Render(); }),
        });
        _root.Children.Add(pill);

        var nameField = new FloatingLabelField { Label = "e.g. My Home Server", Text = _displayName };
        // Swapping only the button keeps the name field alive while the user types.
        nameField.RegisterPropertyChangedCallback(FloatingLabelField.TextProperty, delegate { _displayName = nameField.Text; _saveHost.Content = SaveButton(); });
        _root.Children.Add(Panels.SectionCard("Name This Server", _scale, nameField));

        if (_tab == 0) _root.Children.Add(PasteSection());
        else
        {
            _root.Children.Add(ProtocolSelectSection());
            _root.Children.Add(ManualFormSection());
        }

        // The error stays across renders until a save starts or another protocol is picked.
        if (_saveError != null) _root.Children.Add(Danger(_saveError!, 12));
        // Clear has already detached _saveHost from the old children, so it can be added again
        // below.
        _saveHost.Content = SaveButton();
        _root.Children.Add(_saveHost);

        // ─── Saved personal servers, each removable ───
        _root.Children.Add(White("Saved Servers", 14, 1));
        // Loading takes precedence over an error, and an error takes precedence over the empty
        // message.
        if (_loading)
            _root.Children.Add(Spinner());
        else if (_loadError != null)
            _root.Children.Add(White(_loadError!, 13, 0.6));
        else if (_servers.Count == 0)
            _root.Children.Add(White("No personal servers saved yet.", 13, 0.5));
        else
        {
            var list = new StackPanel { Spacing = 8 };
            foreach (var server in _servers) list.Children.Add(ServerRow(server));
            _root.Children.Add(list);
            _root.Children.Add(HexFaded("Saved servers appear in the location list on the dashboard.", 0xA4A4A4, 11, 0.7));
        }
    }

    // ─── Paste section ───
    private UIElement PasteSection()
    {
        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 140,
            PlaceholderText = "Paste your config here...\n\nSupported: JSON, ss:// , vless:// , vmess:// ,\nor a WireGuard .conf file",
            FontSize = 12,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xA4, 0xA4, 0xA4)),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0x1B, 0x1B, 0x1B)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Text = _pastedConfig,
        };
        // Stays hidden until the paste box holds non-blank text.
        var detected = White("", 11, 0.7);
        detected.Visibility = Visibility.Collapsed;
        box.TextChanged += (_, __) =>
        {
            _pastedConfig = box.Text;
            _saveHost.Content = SaveButton();
            if (string.IsNullOrWhiteSpace(_pastedConfig)) { detected.Visibility = Visibility.Collapsed; return; }
            var method = DetectInputMethod(_pastedConfig);
            // Any value other than "uri" or "file_import", including "raw_json", is labelled as
            // JSON.
            detected.Text = "Detected: " + (method == "uri" ? "share link" : method == "file_import" ? "config file" : "JSON config");
            detected.Visibility = Visibility.Visible;
        };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(box);
        stack.Children.Add(detected);
        return Panels.SectionCard("Paste JSON, URI or Config File", _scale, stack);
    }

    // ─── Manual-entry section ───
    private UIElement ProtocolSelectSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var p in Protocols)
        {
            // A tag is highlighted when its protocol equals the current _manual.
            row.Children.Add(NetworkTag(p.Display, _manual == p, () =>
            {
                // Fields are cleared because keys such as "password" or "server" are shared
                // between protocols and would otherwise carry over.
                _manual = p; _fields.Clear(); _saveError = null; Render();
            }));
        }
        var scroll = new ScrollViewer { Content = row, HorizontalScrollMode = ScrollMode.Enabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled };
        return Panels.SectionCard("Select Protocol", _scale, scroll);
    }

    private UIElement ManualFormSection()
    {
        var stack = new StackPanel { Spacing = 10 };
        if (_manual.Note != null) stack.Children.Add(HexFaded(_manual.Note, 0xA4A4A4, 11, 0.8));
        foreach (var field in _manual.Fields)
        {
            // Only the "port" key gets numeric input. Text is seeded from _fields, so values
            // survive a Render.
            var box = new FloatingLabelField { Label = field.Label, Secure = field.Secure, Kind = field.Key == "port" ? FloatingLabelField.FieldKind.Number : FloatingLabelField.FieldKind.Text, Text = Get(field.Key) };
            // Copies the key into a local so each callback writes its own entry.
            var key = field.Key;
            box.RegisterPropertyChangedCallback(FloatingLabelField.TextProperty, delegate { _fields[key] = box.Text; _saveHost.Content = SaveButton(); });
            stack.Children.Add(box);
        }
        return Panels.SectionCard(_manual.Display, _scale, stack);
    }

    private UIElement SaveButton()
    {
        // The Tapped handler is attached only when enabled, so a disabled or saving button ignores
        // taps.
        var enabled = CanSave() && !_saving;
        var label = new TextBlock { Text = _saving ? "Saving..." : "Save Server", FontFamily = Blinker, FontSize = 16 * _scale, HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(enabled ? 0xFF : 0x66), 0xFF, 0xFF, 0xFF)) };
        var border = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x1B, 0x1B, 0x1B)), CornerRadius = new CornerRadius(14), Padding = new Thickness(14), Child = label };
        if (enabled) border.Tapped += async (_, _) => await SaveAsync();
        return border;
    }

    private async Task SaveAsync()
    {
        // Renders straight away so the button reads "Saving..." and stops accepting taps.
        _saving = true; _saveError = null; Render();
        try
        {
            if (_tab == 0)
            {
                var method = DetectInputMethod(_pastedConfig);
                // Returns "openvpn" for anything without "[Interface]", so only the pair with
                // "file_import" is acted on here.
                var fileProtocol = DetectFileProtocol(_pastedConfig);
                // For example, text with a line "remote host 1194" and no "[Interface]" is
                // classified as file_import plus openvpn and is rejected before any repository
                // call.
                if (method == "file_import" && fileProtocol == "openvpn")
                {
                    _saveError = "OpenVPN configs aren't supported by this app."; _saving = false; Render(); return;
                }
                await ServiceLocator.PersonalServerRepository.CreateFromPasteAsync(_displayName, _pastedConfig, method, fileProtocol).ConfigureAwait(true);
            }
            else
            {
                // The SSH key is checked locally, so a wrong key shape gets a specific message.
                if (_manual.BackendValue == "apexcore")
                {
                    var keyProblem = Ed25519KeyProblem(Get("private_key"));
                    if (keyProblem != null) { _saveError = keyProblem; _saving = false; Render(); return; }
                }
                // For example, " 443 " parses to 443. IKEv2 has no port field, so its empty text
                // fails to parse and gives 500.
                var port = int.TryParse(Get("port").Trim(), out var p) ? p : DefaultPortFor(_manual);
                // Blank entries are dropped and the rest are trimmed; server and port are included
                // in this map as well.
                var filled = _fields.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
                await ServiceLocator.PersonalServerRepository.CreateFromFormAsync(_displayName, _manual.BackendValue, Get("server").Trim(), port, filled).ConfigureAwait(true);
            }
            // After success the inputs are reset and _saving is cleared before the reload, so the
            // rebuilt form is empty and the button is active again.
            _displayName = ""; _pastedConfig = "";
            _fields.Clear();
            _saving = false;
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // Uses the server's own message when the exception is an ApiServerException, and a
            // generic message otherwise.
            _saveError = (e as DaldeVia.Core.Data.Remote.ApiServerException)?.ServerMessage ?? "Could not save that server.";
            _saving = false; Render();
        }
    }

    private UIElement ServerRow(PersonalServer server)
    {
        var info = new StackPanel();
        info.Children.Add(White(server.DisplayName, 13, 1));
        info.Children.Add(White($"{ProtocolLabel(server.ProtocolName)} • {server.ServerIp}:{server.ServerPort}", 11, 0.5));
        var remove = new FontIcon { Glyph = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xE2, 0x4B, 0x4A)), VerticalAlignment = VerticalAlignment.Center };
        // The list is reloaded whether or not the delete succeeded. A failure message is stored
        // first, so the reload's Render shows it.
        remove.Tapped += async (_, _) => { try { await ServiceLocator.PersonalServerRepository.DeleteAsync(server.Id).ConfigureAwait(true); } catch { _saveError = "Could not remove that server."; } await LoadAsync().ConfigureAwait(true); };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 0); Grid.SetColumn(remove, 1);
        grid.Children.Add(info); grid.Children.Add(remove);
        return new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF)), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Child = grid };
    }

    private UIElement NetworkTag(string text, bool active, Action onClick)
    {
        var border = new Border { Background = new SolidColorBrush(active ? Colors.White : Windows.UI.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10) };
        border.Child = new TextBlock { Text = text, FontFamily = Blinker, FontSize = 14 * _scale, Foreground = new SolidColorBrush(active ? Colors.Black : Colors.White) };
        border.Tapped += (_, _) => onClick();
        return border;
    }

    // ─── Helpers ───
    private static string DetectInputMethod(string raw)
    {
        // Checks run in order and the first match wins; anything unmatched is treated as raw JSON.
        var trimmed = raw.Trim();
        if (trimmed.StartsWith("ss://") || trimmed.StartsWith("vless://") || trimmed.StartsWith("vmess://")) return "uri";
        if (trimmed.StartsWith("{") || trimmed.StartsWith("[")) return "raw_json";
        // The multiline regex matches a line that starts, after optional whitespace, with "remote"
        // followed by whitespace and a token, as in an OpenVPN config.
        if (trimmed.Contains("[Interface]") || Regex.IsMatch(trimmed, @"(?m)^\s*remote\s+\S+")) return "file_import";
        return "raw_json";
    }

    /// <summary>
    /// The decision depends only on whether "[Interface]" appears.
    /// </summary>
    private static string DetectFileProtocol(string raw) =>
        raw.Contains("[Interface]") ? "wireguard" : "openvpn";

    /// <summary>
    /// Returns null when the key is acceptable; otherwise it returns the message to show.
    /// </summary>
    private static string? Ed25519KeyProblem(string key)
    {
        var trimmed = key.Trim();
        // A PEM or OpenSSH armour header is rejected before any base64 decoding is tried.
        if (trimmed.StartsWith("-----BEGIN")) return "That's an OpenSSH/PEM key file. This needs the raw 64-byte Ed25519 secret key in base64, not a key file.";
        byte[] decoded;
        try { decoded = Convert.FromBase64String(trimmed); }
        catch (FormatException) { return "The private key isn't valid base64."; }
        // For example, a 32-byte seed alone is 44 base64 characters, decodes to 32 bytes and
        // produces the length message.
        return decoded.Length == 64 ? null : $"The private key decodes to {decoded.Length} bytes; a raw Ed25519 secret key is 64 bytes (32-byte seed + 32-byte public key).";
    }

    /// <summary>
    /// Shadowsocks and Xray map to 0, but their port field is required, so 0 is reached only when
    /// the entered text doesn't parse.
    /// </summary>
    private static int DefaultPortFor(ManualProtocol p) => p.BackendValue switch
    {
        "wireguard" => 51820,
        "apexcore" => 22,
        "ikev2_ipsec" => 500,
        _ => 0,
    };

    /// <summary>
    /// Unmapped ids are upper-cased, so "wireguard" shows as "WIREGUARD".
    /// </summary>
    private static string ProtocolLabel(string id) => id.ToLowerInvariant() switch
    {
        "apexcore" => "SSH",
        "ikev2_ipsec" => "IKEV2",
        _ => id.ToUpperInvariant(),
    };

    private ApexSpinner Spinner() => new()
    {
        Diameter = ApexSpinner.Panel,
        RingColor = new SolidColorBrush(Colors.White),
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 12, 0, 12),
    };

    /// <summary>
    /// The alpha is scaled to a byte and truncated, so 0.5 gives 127.
    /// </summary>
    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(alpha * 255), 0xFF, 0xFF, 0xFF)),
    };

    /// <summary>
    /// The byte casts keep the low eight bits of each shift, so 0xA4A4A4 yields red, green and blue
    /// of 0xA4.
    /// </summary>
    private TextBlock HexFaded(string text, uint rgb, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)),
    };

    /// <summary>
    /// Fully opaque red text, used for the save error.
    /// </summary>
    private TextBlock Danger(string text, double size) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xE2, 0x4B, 0x4A)),
    };
}
