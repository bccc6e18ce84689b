/*
 * Hosts the app's single window, which stacks a frame over a background and navigates the frame to
 * the page that RootViewModel.Destination names, passing the view model to every page. Follow runs
 * again whenever Destination or SessionId changes. When the window is activated after being
 * hidden, it asks the view model to refresh, unless a tunnel is connected. ConnectedTimerCard only
 * renders the values handed to Update. CustomSwitch is a pill-shaped toggle that raises Changed on
 * taps, while SetSilently moves it without the event or the animation.
 */
using System;
using System.ComponentModel;
using DaldeVia.App.Services;
using DaldeVia.Core.Core;
using DaldeVia.Core.Domain;
using DaldeVia.Core.UI;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace DaldeVia.App.Views;

/// <summary>
/// The one window: the app background behind a Frame that follows RootViewModel.Destination.
/// Each page is navigated with the RootViewModel as its parameter; a new SessionId re-creates
/// the dashboard. Closing lifts the kill switch's firewall block and stops the background work.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly Frame _frame = new();
    private readonly RootViewModel _root = new();
    /// <summary>
    /// SessionId the current DashboardPage was created for; Follow compares it to decide whether a
    /// new session needs a fresh page.
    /// </summary>
    private Guid _dashboardSession;
    /// <summary>
    /// Makes the background session check run once per window, on the first arrival at the
    /// dashboard.
    /// </summary>
    private bool _sessionValidated;
    /// <summary>
    /// Set when the window is hidden and consumed by OnActivated, so focus changes while the window
    /// stays visible never trigger a refresh.
    /// </summary>
    private bool _wasInBackground;

    public MainWindow()
    {
        Title = "DaldeVia";
        var grid = new Grid();
        grid.Children.Add(new AppBackground());
        grid.Children.Add(_frame);
        Content = grid;

        _root.PropertyChanged += OnRootChanged;
        VisibilityChanged += (_, e) => { if (!e.Visible) _wasInBackground = true; };
        Activated += OnActivated;
        Closed += OnClosed;
        // Shows the page for the initial destination; the handlers are attached first, so later
        // changes are followed too.
        Follow();
    }

    private void OnRootChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RootViewModel.Destination) or nameof(RootViewModel.SessionId)) Follow();
    }

    /// <summary>
    /// Being async void, a second call can start while an earlier one is still awaiting sign-in or
    /// validation.
    /// </summary>
    private async void Follow()
    {
        switch (_root.Destination)
        {
            case RootDestination.Intro:
                Show(typeof(IntroPage));
                break;
            case RootDestination.EmailAuth:
                Show(typeof(EmailAuthPage));
                break;
            case RootDestination.GoogleAutoSignIn:
                // The email page stays up while the browser flow runs; a failure's message lands on it.
                var message = await _root.SignInWithGoogleAsync();
                if (message != null && _frame.Content is EmailAuthPage emailPage) emailPage.ShowMessage(message);
                break;
            case RootDestination.Dashboard:
                // A new session does not replace the dashboard that owns a live tunnel (see OnActivated).
                if (_frame.Content is not DashboardPage || (_dashboardSession != _root.SessionId && !TunnelConnected))
                {
                    _dashboardSession = _root.SessionId;
                    _frame.Navigate(typeof(DashboardPage), _root);
                }
                if (!_sessionValidated)
                {
                    // Set before the await so a Follow running while validation is pending does
                    // not start a second one.
                    _sessionValidated = true;
                    await _root.ValidateSessionInBackgroundAsync();
                }
                break;
        }
    }

    private void Show(Type page)
    {
        // Comparing types keeps repeated notifications for the same destination from stacking
        // duplicate navigations.
        if (_frame.Content?.GetType() != page) _frame.Navigate(page, _root);
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated || !_wasInBackground) return;
        // Cleared before the tunnel check, so a skipped refresh is not retried on a later
        // activation unless the window is hidden again.
        _wasInBackground = false;
        // A live tunnel belongs to the dashboard that opened it: re-creating that page would
        // leave the tunnel without its owner, so the refresh waits until nothing is connected.
        if (TunnelConnected) return;
        _ = _root.RefreshAfterForegroundAsync();
    }

    /// <summary>
    /// True when any available protocol's tunnel reports Connected; a protocol for which For
    /// returns null counts as not connected.
    /// </summary>
    private static bool TunnelConnected =>
        ServiceLocator.Tunnels.AvailableProtocols.Any(p => ServiceLocator.Tunnels.For(p)?.Status == TunnelStatus.Connected);

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Nothing else lifts an engaged firewall block when the app exits.
        KillSwitch.DisengageBlocking();
        ToastPresenter.Unregister();
        ServiceLocator.NotificationPoller?.Stop();
        // Detached before Dispose so a change raised during disposal no longer drives navigation
        // on the closing window.
        _root.PropertyChanged -= OnRootChanged;
        _root.Dispose();
    }
}

/// <summary>Rounded card showing the connection time and the download and upload rates.</summary>
public sealed class ConnectedTimerCard : UserControl
{
    private readonly TextBlock _time = new(), _down = new(), _up = new();
    public ConnectedTimerCard()
    {
        Width = 290;
        var mono = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
        _time.FontFamily = mono; _time.FontSize = 36; _time.Foreground = new SolidColorBrush(Colors.White);
        // Evaluates to 111, which WinUI reads in thousandths of an em, about 0.11 em between
        // characters.
        _time.CharacterSpacing = (int)Math.Round(100 * 1000 / 900.0);
        _time.HorizontalAlignment = HorizontalAlignment.Stretch; _time.TextAlignment = TextAlignment.Center;
        _time.Margin = new Thickness(0,0,0,15);
        var dim = new SolidColorBrush(Windows.UI.Color.FromArgb(0xD8, 0xFF, 0xFF, 0xFF));
        _down.FontFamily = _up.FontFamily = mono; _down.FontSize = _up.FontSize = 14;
        _down.Foreground = _up.Foreground = dim;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20, HorizontalAlignment = HorizontalAlignment.Center };
        row.Children.Add(_down); row.Children.Add(_up);
        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        inner.Children.Add(_time); inner.Children.Add(row);
        var outer = new Border
        {
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20),
            Padding = new Thickness(24, 22, 24, 22), Child = inner,
        };
        Content = outer;
    }
    /// <summary>
    /// Each rate is rounded to a whole number by the "0" pattern, e.g. 12.6 shows as "13 Mbps"; a
    /// null rate shows dashes.
    /// </summary>
    public void Update(string time, double? downloadMbps, double? uploadKbps)
    {
        _time.Text = time;
        _down.Text = "▼ " + (downloadMbps is null ? "-- Mbps" : $"{downloadMbps:0} Mbps");
        _up.Text = "▲ " + (uploadKbps is null ? "-- Kb/s" : $"{uploadKbps:0} Kb/s");
    }
}

/// <summary>
/// Custom toggle switch with programmatic thumb animation.
/// </summary>
public sealed class CustomSwitch : UserControl
{
    public event Action<bool>? Changed;
    private bool _isOn = false;
    private readonly Border _track = new();
    private readonly Microsoft.UI.Xaml.Shapes.Ellipse _thumb = new();
    private readonly TranslateTransform _shift = new();

    public CustomSwitch()
    {
        Width = 44; Height = 26;
        // Radius 13 is half the 26 px height, giving the track fully rounded ends.
        _track.CornerRadius = new CornerRadius(13);
        _track.Width = 44; _track.Height = 26;
        _thumb.Width = 20; _thumb.Height = 20;
        _thumb.Fill = new SolidColorBrush(Colors.White);
        _thumb.HorizontalAlignment = HorizontalAlignment.Left;
        _thumb.VerticalAlignment = VerticalAlignment.Top;
        _thumb.Margin = new Thickness(3, 3, 0, 0);
        _thumb.RenderTransform = _shift;
        var grid = new Grid();
        grid.Children.Add(_track);
        grid.Children.Add(_thumb);
        // A tap always flips the value, so the animated path runs and Changed fires with the new
        // state; setting IsOn from code animates but raises no event.
        grid.Tapped += (_, _) => { IsOn = !IsOn; Changed?.Invoke(IsOn); };
        Content = grid;
        ApplyState(false);
    }

    public bool IsOn
    {
        get => _isOn;
        set { if (_isOn != value) { _isOn = value; ApplyState(true); } }
    }

    /// <summary>
    /// Writes the field directly, skipping the equality check, the animation and Changed.
    /// </summary>
    public void SetSilently(bool on) { _isOn = on; ApplyState(false); }

    private void ApplyState(bool animate)
    {
        _track.Background = new SolidColorBrush(
            _isOn ? Windows.UI.Color.FromArgb(0xFF, 0x18, 0xAE, 0x4F) : Windows.UI.Color.FromArgb(0x21, 0xFF, 0xFF, 0xFF));
        // With a 3 px left margin and a 20 px width, an 18 px shift puts the thumb at 21–41 inside
        // the 44 px track, leaving 3 px on both sides.
        double target = _isOn ? 18 : 0;
        if (!animate) { _shift.X = target; return; }
        var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = target,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(200)),
            EnableDependentAnimation = true,
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, _shift);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, nameof(TranslateTransform.X));
        // No From is set, so each new storyboard starts from the current X, and a tap
        // mid-animation reverses the thumb from wherever it is.
        var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        storyboard.Children.Add(anim);
        storyboard.Begin();
    }
}
