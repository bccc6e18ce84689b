/*
 * A code-built side panel: the constructor lays out a two-row grid with a header (title text and a
 * back button) above a scroller whose scrollbar is hidden and which holds a content slot. Callers
 * invoke Show with a panel kind and a profile. Show stores the profile and plan flags, applies
 * width and title scale through Configure, then places a freshly built screen for that panel in
 * the slot. Back taps, logout and dedicated-server connect requests leave the control only as
 * events, and screens reach those events through callbacks wired in BuildBody.
 */
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// The side-nav panel widget set: a scaled header (back button + title) above a
/// scrollable body hosting the per-panel screen (Home, Account, Billing, …).
/// </summary>
public sealed class SidePanelContent : UserControl
{
    private readonly TextBlock _title = new();
    private readonly ContentControl _body = new();
    /// <summary>
    /// Set by Show and read by BuildBody, so they hold the values from the most recent Show until
    /// the next one.
    /// </summary>
    private UserProfile? _profile;
    private bool _freeTierBlocked;
    private bool _introTrialExpired;
    public event EventHandler? CloseRequested;
    public event EventHandler? LogoutRequested;
    public event Action<VpnServer>? ConnectToDedicatedServer;

    public SidePanelContent()
    {
        VerticalAlignment = VerticalAlignment.Stretch;

        var primaryText = new SolidColorBrush(Color.FromArgb(0xFF, 0xD1, 0xD3, 0xD6));
        _title.FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
        _title.FontSize = 20;
        _title.Foreground = primaryText;
        _title.VerticalAlignment = VerticalAlignment.Center;

        var back = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(0x2B, 0x7D, 0x7D, 0x7D)),
            Child = new FontIcon
            {
                Glyph = "\uE72A",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                Foreground = new SolidColorBrush(Colors.White),
            },
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Marking the tap handled stops it bubbling further. If nothing is subscribed, the
        // null-conditional invoke does nothing.
        back.Tapped += (_, e) => { e.Handled = true; CloseRequested?.Invoke(this, EventArgs.Empty); };

        var header = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        // The star column gives the title all leftover width, and the auto column sizes the back
        // button to itself, which pins the button to the right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_title, 0);
        Grid.SetColumn(back, 1);
        header.Children.Add(_title);
        header.Children.Add(back);

        var scroller = new ScrollViewer
        {
            Content = _body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        // Row 1 is the star row, so the scroller fills the height left under the auto-sized header
        // row.
        Grid.SetRow(scroller, 1);
        _body.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _body.Margin = new Thickness(0, 10, 15, 10);

        var root = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00)),
            Padding = new Thickness(15, 25, 15, 0),
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(header, 0);
        root.Children.Add(header);
        root.Children.Add(scroller);
        // Swallow taps on the panel itself so they do not reach the dismiss layer.
        root.Tapped += (_, e) => e.Handled = true;
        Content = root;
    }

    /// <summary>Applies the panel width and glyph scale (no content change).</summary>
    public void Configure(double widthDp, double scale)
    {
        Width = widthDp;
        // Only the title font scales, and the width is taken as given. A scale of zero or below
        // falls back to 1: scale 0 gives 20, scale 1.5 gives 30.
        _title.FontSize = 20 * (scale <= 0 ? 1 : scale);
    }

    /// <summary>Shows a panel's title and content, scaled.</summary>
    public void Show(SidePanel panel, UserProfile? profile, double widthDp, double scale, bool freeTierBlocked = false, bool introTrialExpired = false)
    {
        // These must be stored before BuildBody runs, because it reads the fields rather than
        // taking them as parameters.
        _profile = profile;
        _freeTierBlocked = freeTierBlocked;
        _introTrialExpired = introTrialExpired;
        Configure(widthDp, scale);
        _title.Text = SidePanelTitles.TitleOf(panel);
        // Every call builds a new screen instance and replaces the previous one, so no state from
        // an earlier screen carries over.
        _body.Content = BuildBody(panel, scale);
    }

    /// <summary>
    /// The logout and connect lambdas raise the events when a screen calls them, so they reach
    /// whoever is subscribed at that moment. A panel value with no case yields null, which leaves
    /// the body empty while the title is still set.
    /// </summary>
    private UIElement? BuildBody(SidePanel panel, double scale) => panel switch
    {
        SidePanel.Plans => new PlansScreen(scale, _freeTierBlocked, _introTrialExpired),
        SidePanel.Account => new AccountScreen(_profile, scale, () => LogoutRequested?.Invoke(this, EventArgs.Empty)),
        SidePanel.Billing => new BillingScreen(scale),
        SidePanel.Devices => new DevicesScreen(scale),
        SidePanel.Wallet => new WalletScreen(scale),
        SidePanel.DedicatedIp => new DedicatedIpScreen(scale, server => ConnectToDedicatedServer?.Invoke(server)),
        SidePanel.Notifications => new NotificationsScreen(scale),
        SidePanel.Privacy => new PrivacyScreen(scale),
        SidePanel.Support => new SupportScreen(scale),
        SidePanel.Settings => new SettingsScreen(scale),
        SidePanel.ImportConfig => new ImportConfigScreen(scale),
        SidePanel.Logs => new LogsScreen(scale),
        _ => null,
    };
}
