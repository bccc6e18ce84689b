/*
 * Builds the dedicated-server screen in code. The constructor shows a spinner. LoadAsync then
 * fetches the user's servers, the purchasable locations and the orders, one after another. Render
 * rebuilds the whole panel from those three lists plus one status message. Each row builder
 * returns a two-column grid wrapped by Panels.DeviceRow, with text on the left and buttons on the
 * right. Connect converts a server with ToVpnServer and passes it to the caller's callback, while
 * Buy and Renew go through OpenCheckout, which sets the message and re-renders.
 */
using System.Diagnostics;
using DaldeVia.App.Theme;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Llm = System.Linq.Enumerable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Dedicated IP servers — your servers, the orders you've placed, and the
/// locations you can buy. Buying and renewing open checkout in the browser.
///
/// The UI is built in code-behind.
/// </summary>
public sealed class DedicatedIpScreen : UserControl
{
    private readonly double _scale;
    /// <summary>
    /// Receives the converted VpnServer when Connect is tapped; this screen does not open the
    /// tunnel itself.
    /// </summary>
    private readonly Action<VpnServer> _onConnect;

    /// <summary>
    /// The single container that Render empties and refills on every update; the constructor makes
    /// it the control's Content.
    /// </summary>
    private readonly StackPanel _root = new();

    /// <summary>
    /// Each list starts empty so Render works even when a fetch fails before assigning it.
    /// </summary>
    private List<MyDedicatedServer> _myServers = new();
    private List<DedicatedLocation> _locations = new();
    private List<DedicatedIpOrder> _orders = new();

    // A one-line transient message (an error, or the after-checkout note).
    private string? _message;
    /// <summary>
    /// Selects the red Danger style instead of faded white when _message is shown.
    /// </summary>
    private bool _isError;

    public DedicatedIpScreen(double scale, Action<VpnServer> onConnect)
    {
        // A scale of zero or below falls back to 1.0 so every scaled font size stays positive.
        _scale = scale <= 0 ? 1.0 : scale;
        _onConnect = onConnect;
        Content = _root;
        ShowLoading();
        // The task is discarded because LoadAsync catches fetch failures and always renders, so
        // the spinner stays visible until it finishes.
        _ = LoadAsync();
    }

    private void ShowLoading()
    {
        _root.Children.Clear();
        _root.Children.Add(new ApexSpinner
        {
            Diameter = ApexSpinner.Panel,
            RingColor = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
        });
    }

    private async Task LoadAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which Render needs because it touches
            // controls. If a later fetch throws, the lists assigned before it are kept and
            // rendered under the error message.
            _myServers = await ServiceLocator.DedicatedIpRepository.FetchMyServersAsync().ConfigureAwait(true);
            _locations = await ServiceLocator.DedicatedIpRepository.FetchLocationsAsync().ConfigureAwait(true);
            _orders = await ServiceLocator.DedicatedIpRepository.FetchOrdersAsync().ConfigureAwait(true);
        }
        catch
        {
            _message = "Could not load dedicated servers.";
            _isError = true;
        }
        // Runs after both success and failure, replacing the spinner.
        Render();
    }

    /// <summary>
    /// Rebuilds everything from scratch, so any state change only needs to set fields and call
    /// Render.
    /// </summary>
    private void Render()
    {
        _root.Children.Clear();
        _root.Spacing = 16;

        // The message, when set, is always the first element, above every section.
        if (_message != null)
            _root.Children.Add(_isError ? Danger(_message, 13) : White(_message, 13, 0.7));

        // Your servers.
        if (_myServers.Count > 0)
        {
            var body = new StackPanel { Spacing = 8 };
            foreach (var s in _myServers) body.Children.Add(MyServerRow(s));
            _root.Children.Add(Panels.SectionCard("My Servers", _scale, body));
        }

        // Orders that aren't done yet.
        var open = Llm.ToList(Llm.Where(_orders, o => o.Status != "fulfilled" && o.Status != "cancelled"));
        if (open.Count > 0)
        {
            var body = new StackPanel { Spacing = 8 };
            foreach (var o in open) body.Children.Add(OrderRow(o));
            _root.Children.Add(Panels.SectionCard("Your Orders", _scale, body));
        }

        // Locations to buy.
        var locs = new StackPanel { Spacing = 8 };
        // Unlike the other two sections, the purchase section is always added, with a placeholder
        // line when the catalogue is empty.
        if (_locations.Count == 0)
        {
            locs.Children.Add(White("No locations available right now.", 13, 0.5));
        }
        else
        {
            foreach (var loc in _locations) locs.Children.Add(LocationRow(loc));
        }
        _root.Children.Add(Panels.SectionCard("Get a Dedicated Server", _scale, locs));

        _root.Children.Add(
            HexFaded(
                "A dedicated server is a whole VPS for your account alone. After payment, provisioning can take up to ~24h; it appears under Your Orders until ready.",
                rgb: 0xA4A4A4, size: 11, alpha: 0.7));
    }

    private UIElement MyServerRow(MyDedicatedServer s)
    {
        var info = new StackPanel();
        var flag = string.IsNullOrEmpty(s.FlagEmoji) ? "" : s.FlagEmoji + "  ";
        info.Children.Add(White(flag + s.Name, 14, 1.0));
        // Appends the IP after a bullet only when one is known; for example, City "Austin", no
        // State and Country "US" gives "Austin, US" before the bullet.
        var geo = s.IpAddress != null ? $"{LocationLine(s.City, s.State, s.Country)} • {s.IpAddress}" : LocationLine(s.City, s.State, s.Country);
        info.Children.Add(White(geo, 12, 0.5));

        // A provisioning server shows an amber label; otherwise a renewal date appears only when
        // ExpiresAt is set and ShortDate yields a value.
        if (s.IsProvisioning)
        {
            info.Children.Add(Hex("Provisioning…", 0xEF9F27, 11));
        }
        else if (s.ExpiresAt != null && Panels.ShortDate(s.ExpiresAt) is { } date)
        {
            info.Children.Add(White($"Renews {date}", 11, 0.4));
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Connect is hidden while provisioning, but Renew is offered in both states.
        if (!s.IsProvisioning)
        {
            // ToVpnServer marks the result as the user's own server with tier "premium", maps
            // State to Region, turns missing load or ping into 0, and joins protocols with commas
            // (["a","b"] gives "a,b", an empty list gives null).
            actions.Children.Add(SmallButton("Connect", filled: true, () => _onConnect(ToVpnServer(s))));
        }
        actions.Children.Add(SmallButton("Renew", filled: false, async () => await OpenCheckout($"/dedicated?renew={s.Id}")));

        var row = new Grid();
        // The star column takes the remaining width and the auto column sizes to the buttons,
        // keeping actions flush right.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 0);
        Grid.SetColumn(actions, 1);
        row.Children.Add(info);
        row.Children.Add(actions);
        return Panels.DeviceRow(_scale, row);
    }

    private UIElement OrderRow(DedicatedIpOrder o)
    {
        var info = new StackPanel();
        // Orders have no city, and a null Country falls back to a generic label; State "Ohio" with
        // no country gives "Ohio, Dedicated server".
        info.Children.Add(White(LocationLine(null, o.State, o.Country ?? "Dedicated server"), 14, 1.0));
        info.Children.Add(Hex(Cap(o.Status), 0xEF9F27, 12));
        return Panels.DeviceRow(_scale, info);
    }

    private UIElement LocationRow(DedicatedLocation loc)
    {
        var info = new StackPanel();
        var flag = string.IsNullOrEmpty(loc.FlagEmoji) ? "" : loc.FlagEmoji + "  ";
        info.Children.Add(White(flag + loc.City, 14, 1.0));
        info.Children.Add(White(LocationLine(null, loc.State, loc.Country), 12, 0.5));

        var actions = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The price appears only when positive, and "0.##" drops trailing zeros: 59.5 in "usd"
        // gives "$59.5/yr" because the currency check ignores case, while 49 EUR gives "49
        // EUR/yr".
        if (loc.DisplayPrice > 0)
        {
            var price = loc.Currency.Equals("USD", StringComparison.OrdinalIgnoreCase)
                ? $"${loc.DisplayPrice:0.##}/yr"
                : $"{loc.DisplayPrice:0.##} {loc.Currency}/yr";
            actions.Children.Add(White(price, 13, 0.85));
        }
        // The checkout path carries the LocationId, just as Renew carries the server Id.
        actions.Children.Add(SmallButton("Buy", filled: true, async () => await OpenCheckout($"/dedicated?location={loc.LocationId}")));

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 0);
        Grid.SetColumn(actions, 1);
        row.Children.Add(info);
        row.Children.Add(actions);
        return Panels.DeviceRow(_scale, row);
    }

    // Opens the dedicated page in the browser. `next` is a path on our site.
    private async Task OpenCheckout(string next)
    {
        try
        {
            // On success the message asks the user to finish in the browser; either way Render
            // redraws so it appears at the top. The message then stays until another checkout
            // attempt replaces it.
            await ServiceLocator.BillingRepository.OpenCheckoutAsync(next);
            _message = "Complete your purchase in the browser. It appears here once it clears.";
            _isError = false;
        }
        catch
        {
            _message = "Could not start checkout. Please try again.";
            _isError = true;
        }
        Render();
    }

    // Adapt a dedicated server into the VPN server the tunnel connects to (flagged as the user's own).
    private static VpnServer ToVpnServer(MyDedicatedServer s) => new()
    {
        Id = s.Id,
        Name = s.Name,
        IpAddress = s.IpAddress,
        Country = s.Country,
        CountryCode = s.CountryCode,
        City = s.City,
        Region = s.State,
        FlagEmoji = s.FlagEmoji,
        Latitude = s.Latitude,
        Longitude = s.Longitude,
        LoadPercent = s.LoadPercent ?? 0,
        AvgPingMs = s.AvgPingMs ?? 0,
        Tier = "premium",
        ProtocolsRaw = s.Protocols.Count > 0 ? string.Join(",", s.Protocols) : null,
        IsOwnDedicatedServer = true,
    };

    private static string LocationLine(string? city, string? state, string? country)
    {
        // Skips null or empty parts and joins the rest with ", ", so all three missing gives an
        // empty string.
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(city)) parts.Add(city!);
        if (!string.IsNullOrEmpty(state)) parts.Add(state!);
        if (!string.IsNullOrEmpty(country)) parts.Add(country!);
        return string.Join(", ", parts);
    }

    private static string Cap(string? s) =>
        s is { Length: > 0 } ? char.ToUpperInvariant(s[0]) + s[1..] : s!;

    // ----- Tiny control helpers (no XAML). -----
    private Border SmallButton(string text, bool filled, Action onClick)
    {
        // A filled button is white with black text; an unfilled one is translucent white with
        // white text.
        var border = new Border
        {
            Background = new SolidColorBrush(filled ? Microsoft.UI.Colors.White : Color.FromArgb(30, 255, 255, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 14, 8),
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Child = new TextBlock
        {
            Text = text,
            FontFamily = Blinker,
            FontSize = 13 * _scale,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(filled ? Microsoft.UI.Colors.Black : Microsoft.UI.Colors.White),
        };
        // Async lambdas passed as Action run without being awaited; OpenCheckout catches its own
        // failures.
        border.Tapped += (_, _) => onClick();
        return border;
    }

    /// <summary>
    /// Alpha runs from 0 to 1 and is truncated to a byte, so 0.7 becomes 178.
    /// </summary>
    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), 255, 255, 255)),
    };

    /// <summary>
    /// The shifts and byte casts split a 0xRRGGBB value, so 0xEF9F27 gives R 0xEF, G 0x9F, B 0x27,
    /// fully opaque.
    /// </summary>
    private TextBlock Hex(string text, uint rgb, double size) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)),
    };

    /// <summary>
    /// Like Hex but with scaled alpha; 0.7 gives an alpha byte of 178.
    /// </summary>
    private TextBlock HexFaded(string text, uint rgb, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(
            (byte)(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)),
    };

    /// <summary>
    /// A fixed opaque red used only for error messages.
    /// </summary>
    private TextBlock Danger(string text, double size) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromArgb(255, 0xE2, 0x4B, 0x4A)),
    };

    /// <summary>
    /// One FontFamily, loaded from the packaged font file, is shared by every instance of the
    /// screen.
    /// </summary>
    private static readonly FontFamily Blinker =
        new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
}
