/*
 * Stacks a collapsible status block above a PowerButton and maps each connection state onto the
 * button, the two status lines and the block's visibility. Update is the entry point: it scales
 * the button and sets its state, chooses the text for both lines, then calls SetRevealed.
 * SetRevealed measures the status panel and runs a 300 ms height and opacity storyboard toward the
 * measured height or toward zero. Taps on the inner button are raised again as this control's
 * Tapped event, with this control as sender.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.Domain;
using System;
using Windows.Foundation;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Power button below, connected status block above it, collapsed to zero
/// height while disconnected. Heights: flag 20 px, country/IP 25 px, 5 px
/// gaps; the whole block animates height and opacity (300 ms).
/// </summary>
public sealed class PowerButtonSection : UserControl
{
    private readonly Grid _statusHost = new();
    private readonly StackPanel _statusPanel = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        Spacing = 5,
        Margin = new Thickness(0, 10, 0, 10),
    };
    private readonly TextBlock _statusLine = new();
    private readonly StackPanel _secondRow = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 5,
        Height = 25,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
    private readonly FlagImage _flag = new();
    private readonly TextBlock _secondLine = new();
    private readonly PowerButton _button = new();

    private bool _revealed;
    private double _revealedHeight;

    public PowerButtonSection()
    {
        var numeric = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
        var valueBrush = new SolidColorBrush(Color.FromArgb(255, 209, 211, 214));

        _statusLine.FontFamily = numeric;
        _statusLine.FontSize = 30;
        _statusLine.Foreground = valueBrush;
        _statusLine.HorizontalAlignment = HorizontalAlignment.Center;
        _statusLine.TextAlignment = TextAlignment.Center;
        _statusLine.TextWrapping = TextWrapping.Wrap;

        _flag.Saturation = 1;
        _flag.Width = 30;
        _flag.Height = 20;

        var flagShell = new Border
        {
            CornerRadius = new CornerRadius(3),
            Width = 30,
            Height = 20,
            Child = _flag,
        };

        _secondLine.FontFamily = numeric;
        _secondLine.FontSize = 18;
        _secondLine.Foreground = valueBrush;
        _secondLine.VerticalAlignment = VerticalAlignment.Center;

        _secondRow.Children.Add(flagShell);
        _secondRow.Children.Add(_secondLine);
        _statusPanel.Children.Add(_statusLine);
        _statusPanel.Children.Add(_secondRow);
        _statusHost.Children.Add(_statusPanel);
        // Zero height and zero opacity keep the block hidden until the first SetRevealed(true)
        // grows it.
        _statusHost.Height = 0;
        _statusHost.Opacity = 0;
        _statusHost.VerticalAlignment = VerticalAlignment.Bottom;

        // PowerButton.OnTapped drops taps while its state is RequestingAd, Connecting or
        // Disconnecting, so no tap reaches this handler in those states.
        _button.Tapped += (_, _) => Tapped?.Invoke(this, EventArgs.Empty);

        var column = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10,
        };
        column.Children.Add(_statusHost);
        column.Children.Add(_button);
        Content = column;
    }

    public event System.EventHandler Tapped;

    /// <summary>Forwarded to the button's completion milestone (Core progress).</summary>
    public void SetConnectProgress(double value)
    {
        _button.SetMilestone(value);
    }

    /// <summary>
    /// Applies the state mapping: status block collapsed while
    /// disconnected, line 1 text (or "Connected via PROTO" when connected
    /// to the user's own dedicated server), line 2 flag + country/IP (or
    /// country/PROTO) while connected.
    /// </summary>
    public void Update(ConnectionState state, VpnServer server, string protocol,
        string connectedIp, double screenWidthDp)
    {
        // The button draws into a square of 180 px times the scale, so widths under 600 dp give
        // 129.6 px and wider screens give 162 px.
        _button.BtnScale = screenWidthDp < 600 ? 0.72 : 0.9;
        _button.SetState(state);

        var isConnected = state is ConnectionState.Connected;
        if (isConnected && server?.IsOwnDedicatedServer == true)
        {
            var proto = ProtoLabel(protocol);
            _statusLine.Text = proto is null ? "Connected" : $"Connected via {proto}";
        }
        else
        {
            _statusLine.Text = StatusText(state);
        }

        if (isConnected && server != null)
        {
            _secondRow.Visibility = Visibility.Visible;
            _flag.CountryCode = server.CountryCode;
            var proto = ProtoLabel(protocol);
            // The server's own address wins over the session address. An own server then shows
            // "Country / ip", other servers show "Country / PROTOCOL", and either line falls back
            // to the bare country when that part is null.
            var ip = server.IpAddress ?? connectedIp;
            _secondLine.Text = server.IsOwnDedicatedServer
                ? ip is null ? server.Country : $"{server.Country} / {ip}"
                : proto is null ? server.Country : $"{server.Country} / {proto}";
        }
        else
        {
            _secondRow.Visibility = Visibility.Collapsed;
        }

        // A refused or failed connect shows its message in the status line.
        SetRevealed(isConnected || state is ConnectionState.Error);
    }

    private void SetRevealed(bool revealed)
    {
        // Only a block that is already hidden and stays hidden returns here. A revealed block
        // passes through on every Update and is measured again, so a longer or shorter message
        // resizes it.
        if (revealed == _revealed && !revealed)
        {
            return;
        }

        _revealed = revealed;

        // Height animates from 0 to the panel's natural height.
        var targetHeight = 0d;
        if (revealed)
        {
            _statusPanel.Measure(new Size(ActualWidth, double.PositiveInfinity)); // wraps as laid out
            targetHeight = _statusPanel.DesiredSize.Height;
        }
        if (targetHeight == _revealedHeight) return; // a revealed block re-measures on every update and moves only when its text does
        _revealedHeight = targetHeight;

        var slideAndFade = new Storyboard();

        // Height is a dependent animation, which XAML skips unless EnableDependentAnimation is
        // set. With no From value, an interrupted reveal or collapse continues from the current
        // height instead of jumping.
        var height = new DoubleAnimation
        {
            To = targetHeight,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(height, _statusHost);
        Storyboard.SetTargetProperty(height, "Height");

        var fade = new DoubleAnimation
        {
            To = revealed ? 1 : 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(fade, _statusHost);
        Storyboard.SetTargetProperty(fade, "Opacity");

        slideAndFade.Children.Add(height);
        slideAndFade.Children.Add(fade);
        slideAndFade.Begin();
    }

    private static string ProtoLabel(string protocol)
    {
        if (string.IsNullOrEmpty(protocol))
        {
            return null;
        }

        // "apexcore" gets a fixed display label, and every other protocol is upper-cased as given.
        return protocol == "apexcore" ? "ASTROCORE" : protocol.ToUpperInvariant();
    }

    private static string StatusText(ConnectionState state) => state switch
    {
        ConnectionState.Connected => "Connected",
        ConnectionState.Connecting => "Connecting...",
        ConnectionState.RequestingAd => "Preparing...",
        ConnectionState.Disconnecting => "Disconnecting...",
        ConnectionState.Error error => error.Message,
        _ => "Not Connected",
    };
}
