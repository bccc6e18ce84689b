/*
 * Drives the main screen by owning a view model, wiring control events to it, and re-rendering
 * every visual block on the UI thread whenever any view-model property changes. The page size
 * feeds RecomputeMetrics, which derives a scale and the sidebar and panel widths, and
 * ApplyResponsive pushes these values into the child controls. The sidebar and side panel are
 * full-cover overlays moved by translate and opacity storyboards. Their close callbacks re-check
 * the open flags, so a quick reopen is not hidden by an earlier close. Data loading starts only
 * once the page is Loaded, after a first render with the default metrics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DaldeVia.App.Services;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.UI;
using DaldeVia.Core.Domain;
using DaldeVia.Core.Domain.Notifications;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using DaldeVia.Core.Core;

namespace DaldeVia.App.Views;

/// <summary>
/// Dashboard host. Owns the DashboardViewModel, computes responsive metrics
/// from the page size, and translates VM state into the fixed-size control tree
/// (TopBar / LocationCarousel / blocks / etc.).
/// The sidebar + side panel are full-cover overlays slid in over the root.
/// </summary>
public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Every Render method reads from this view model, and it is disposed when the page unloads.
    /// </summary>
    private readonly DashboardViewModel _vm = new();
    /// <summary>
    /// Set from the navigation parameter, and null when that parameter is not a RootViewModel.
    /// Logout and the refresh after Plans then do nothing because of the ?. calls.
    /// </summary>
    private RootViewModel? _root;

    /// <summary>
    /// Defaults used until the first size change; OnLoaded computes metrics from them.
    /// </summary>
    private double _screenWidthDp = 400, _screenHeightDp = 800, _scale = 1;
    private double _sidebarWidth = 290, _panelWidth = 400;
    /// <summary>
    /// Together with _activePanel, this is what animation callbacks and OnSizeChanged consult for
    /// overlay state, rather than the transforms' current offsets.
    /// </summary>
    private bool _sidebarOpen;
    private SidePanel? _activePanel;
    /// <summary>
    /// Starts false, which matches the flags block being the visible one, so a first render while
    /// disconnected starts no crossfade.
    /// </summary>
    private bool _wasConnected;

    private readonly InAppNotices.UpdateBanner _updateBanner = new();
    private readonly InAppNotices.MessageCard _messageCard = new();

    public DashboardPage()
    {
        InitializeComponent();

        _vm.PropertyChanged += OnVmPropertyChanged;
        _vm.Servers.CollectionChanged += (_, _) => RenderServers();
        _vm.PlansRequested += () => OpenPanel(SidePanel.Plans);

        // The returned task is discarded; the page sees the outcome only through PropertyChanged.
        PowerSection.Tapped += (_, _) => _ = _vm.TogglePowerAsync();
        LocationView.SelectionChanged += s => _vm.SelectedServer = s;
        ProtocolView.SelectionChanged += p => _vm.SelectedProtocol = p;

        UpdateHost.Children.Add(_updateBanner.Root);
        MessageHost.Children.Add(_messageCard.Root);
        _updateBanner.DownloadClicked += async () =>
        {
            var url = _vm.AvailableUpdate?.DownloadUrl;
            // Only absolute https URIs are launched. A null link, a relative link or any other
            // scheme makes the click do nothing.
            if (url != null && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                await global::Windows.System.Launcher.LaunchUriAsync(uri);
        };
        _updateBanner.LaterClicked += () => _ = _vm.SnoozeUpdateAsync();
        _messageCard.Clicked += () => OpenPanel(SidePanel.Notifications);
        // This is a static event, so it is detached on Unload; otherwise the poller's delegate
        // would keep referencing this page.
        NotificationPoller.InAppArrived += OnInAppNotification;

        TopBarView.MenuRequested += (_, _) => OpenSidebar();
        TopBarView.UpgradeRequested += (_, _) => OpenPanel(SidePanel.Plans);

        SidebarView.PanelSelected += OnSidebarPanelSelected;
        PanelView.CloseRequested += (_, _) => ClosePanel();
        // Sign-out order: close the panel, attempt a disconnect and only log a failure, always
        // disengage the kill switch, then log out through the root.
        PanelView.LogoutRequested += async (_, _) =>
        {
            ClosePanel();
            try
            {
                await _vm.DisconnectAsync("user_disconnect");
            }
            catch (Exception e) { ApexLog.W("Dashboard", "disconnect before sign-out failed: " + e.Message); }
            await KillSwitch.DisengageAsync(); // whatever the disconnect did, sign-out leaves no block behind
            _root?.Logout();
        };
        // The chosen server becomes the selection, which re-renders through PropertyChanged.
        // RenderServers then leaves the carousel alone for a user's own dedicated server.
        PanelView.ConnectToDedicatedServer += server =>
        {
            _vm.SelectedServer = server;
            ClosePanel();
        };

        Loaded += OnLoaded;
        // The page stops listening to the view model and the static poller before the view model
        // is disposed.
        Unloaded += (_, _) =>
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            NotificationPoller.InAppArrived -= OnInAppNotification;
            _vm.Dispose();
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _root = e.Parameter as RootViewModel;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Metrics come first so that ApplyResponsive, called inside RenderAll, uses the computed
        // scale and widths.
        RecomputeMetrics();
        RenderAll();
        _ = _vm.LoadAsync();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        _screenWidthDp = e.NewSize.Width;
        _screenHeightDp = e.NewSize.Height;
        RecomputeMetrics();
        ApplyResponsive();
        // Closed overlays are parked just off-screen at offsets that depend on the widths just
        // recomputed, so they are reset on every resize. An open overlay stays at 0.
        if (!_sidebarOpen) SidebarShift.X = -_sidebarWidth;
        if (_activePanel == null) PanelShift.X = _panelWidth;
    }

    private void RecomputeMetrics()
    {
        _scale = AppLayout.ScaleFor(_screenWidthDp);
        // A quarter of the width, but never below 290: 1000 wide gives 250, raised to 290; 1600
        // gives 400.
        _sidebarWidth = Math.Max(290, _screenWidthDp * 0.25);
        // Screens narrower than 400 get a full-width panel; otherwise 35% of the width, clamped to
        // 400..550. For example, 360 gives 360, 1000 gives 350 raised to 400, 1400 gives 490, and
        // 2000 gives 700 cut to 550.
        _panelWidth = _screenWidthDp < 400 ? _screenWidthDp : Math.Min(550, Math.Max(400, _screenWidthDp * 0.35));
        SidebarView.Configure(_sidebarWidth, _scale);
        PanelView.Width = _panelWidth;
        PanelView.Configure(_panelWidth, _scale);
    }

    private void ApplyResponsive()
    {
        // A missing profile is treated as free tier.
        TopBarView.Configure(_scale, _vm.Profile?.IsFreeTierUser ?? true);
        LocationView.ScreenWidthDp = _screenWidthDp;
        ProtocolView.Scale = _scale;
        ProtocolView.ScreenWidthDp = _screenWidthDp;
        PillToggle.Scale = _scale;

        // contentVerticalOffset(screenWidthDp) + screenHeightDp * 0.05
        var yOff = LocationCarousel.ContentVerticalOffsetFor(_screenWidthDp) + _screenHeightDp * 0.05;
        FlagsInner.Margin = new Thickness(0, yOff, 0, 0);
        FlagsInner.Spacing = 14;
        CenterStack.Padding = new Thickness(0, 0, 0, 24);
    }

    // ---- Observation (PropertyChanged marshalled to the UI thread) -------

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Change notifications may arrive off the UI thread. Rendering runs directly when already
        // on the page's dispatcher and is queued otherwise; each property change re-renders all
        // blocks.
        if (DispatcherQueue.HasThreadAccess) RenderAll();
        else DispatcherQueue.TryEnqueue(RenderAll);
    }

    private void RenderAll()
    {
        RenderUpdate();
        ApplyResponsive();
        RenderServers();
        RenderPills();
        RenderPower();
        RenderCrossfade();
    }

    private void RenderUpdate()
    {
        var info = _vm.AvailableUpdate;
        // The banner shows only when an update exists and carries a non-blank version.
        if (info != null && !string.IsNullOrWhiteSpace(info.LatestVersion))
            _updateBanner.Show(info.LatestVersion!, info.Notes);
        else
            _updateBanner.Hide();
    }

    private void OnInAppNotification(AppNotification n)
    {
        if (DispatcherQueue.HasThreadAccess) _messageCard.Show(n.Title, n.Body);
        else DispatcherQueue.TryEnqueue(() => _messageCard.Show(n.Title, n.Body));
    }

    private void RenderServers()
    {
        bool loading = _vm.IsLoadingServers;
        string? error = _vm.ServerLoadError;
        // While loading, both the error text and the carousel are collapsed. After loading, an
        // error shows only the text, and no error shows only the carousel.
        ServerError.Visibility = !loading && error != null ? Visibility.Visible : Visibility.Collapsed;
        ServerError.Text = error ?? "";
        LocationView.Visibility = !loading && error == null ? Visibility.Visible : Visibility.Collapsed;
        // The user's own dedicated server is not in the list: rebuilding the carousel would re-centre
        // it on the first item and overwrite the pick, so it stays as it is until they pick another.
        if (!loading && error == null && _vm.SelectedServer?.IsOwnDedicatedServer != true)
            LocationView.SetServers(_vm.Servers.ToList(), _vm.SelectedServer?.Id ?? -1);

        // With no selected server, the protocol picker receives an empty list.
        var protocols = _vm.SelectedServer?.Protocols ?? new List<string>();
        ProtocolView.SetProtocols(protocols, _vm.SelectedProtocol);
    }

    private void RenderPills()
    {
        // Streaming and Explore exclude each other, and both show unselected while personal
        // configs are shown. A third pill is added only when the view model reports personal
        // configs.
        var items = new List<PillToggleItem>
        {
            new("Streaming",
                _vm.ShowStreamingOnly && !_vm.IsShowingPersonalConfigs,
                () => _ = _vm.ToggleStreamingAsync(true)),
            new("Explore",
                !_vm.ShowStreamingOnly && !_vm.IsShowingPersonalConfigs,
                () => _ = _vm.ToggleStreamingAsync(false)),
        };
        if (_vm.HasPersonalConfigs)
            items.Add(new("My configs", _vm.IsShowingPersonalConfigs, () => _ = _vm.ShowPersonalConfigsAsync()));
        PillToggle.SetItems(items);
    }

    private void RenderPower()
    {
        PowerSection.Update(_vm.ConnectionState, _vm.SelectedServer, _vm.SelectedProtocol, _vm.ConnectedIp, _screenWidthDp);
        PowerSection.SetConnectProgress(_vm.ConnectProgress);
        // The timer card is refreshed only while connected; when disconnected it keeps its last
        // values and is faded out.
        if (_vm.IsConnected)
            TimerCard.Update(_vm.ConnectedTimeString, _vm.DownloadMbps, _vm.UploadKbps);
    }

    private void RenderCrossfade()
    {
        var isConn = _vm.IsConnected;
        // The crossfade runs only when the connection state flips, so the frequent full renders do
        // not restart animations.
        if (isConn == _wasConnected) return;
        _wasConnected = isConn;
        Crossfade(TimerBlock, isConn);
        Crossfade(FlagsBlock, !isConn);
    }

    /// <summary>Opacity crossfade (400ms) between the timer and flags blocks.</summary>
    private static void Crossfade(FrameworkElement el, bool show)
    {
        // The element is made visible before a fade-in so the fade can be seen; a fade-out
        // collapses it only after finishing.
        if (show) el.Visibility = Visibility.Visible;
        var anim = new DoubleAnimation
        {
            To = show ? 1 : 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(400)),
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(anim, el);
        Storyboard.SetTargetProperty(anim, "Opacity");
        var sb = new Storyboard();
        sb.Children.Add(anim);
        el.Tag = sb; // only the latest crossfade of el may collapse it
        // A fade-out overtaken by a later crossfade finds a different Tag, so the element keeps
        // its visibility.
        sb.Completed += (_, _) => { if (!show && ReferenceEquals(el.Tag, sb)) el.Visibility = Visibility.Collapsed; };
        sb.Begin();
    }

    // ---- Sidebar / panel overlays (sidebar slides from -sidebarWidth in
    //      300ms ease-in-out; panel opens in 300ms, closes in 400ms) --------

    private void OpenSidebar()
    {
        // The flag is set before animating so that a pending close callback sees it and leaves the
        // sidebar visible.
        _sidebarOpen = true;
        SidebarView.SetProfile(_vm.Profile);
        SidebarView.Visibility = Visibility.Visible;
        SidebarDim.Visibility = Visibility.Visible;
        SlideX(SidebarShift, 0, 300);
        FadeDim(SidebarDim, 0.8, 300);
    }

    private void CloseSidebar()
    {
        _sidebarOpen = false;
        SlideX(SidebarShift, -_sidebarWidth, 300);
        FadeDim(SidebarDim, 0, 300, () =>
        {
            // The sidebar may have been reopened during the 300 ms fade.
            if (!_sidebarOpen)
            {
                SidebarView.Visibility = Visibility.Collapsed;
                SidebarDim.Visibility = Visibility.Collapsed;
            }
        });
    }

    private void OnSidebarPanelSelected(SidePanel panel)
    {
        // The sidebar's close animation and the panel's open animation run at the same time.
        CloseSidebar();
        OpenPanel(panel);
    }

    private void OnScrimTapped(object sender, TappedRoutedEventArgs e) => CloseSidebar();

    private void OpenPanel(SidePanel panel)
    {
        _activePanel = panel;
        // Profile and entitlement flags are passed on each open, so the panel reflects the
        // view-model state at that moment.
        PanelView.Show(panel, _vm.Profile, _panelWidth, _scale, _vm.FreeTierBlocked, _vm.IntroTrialExpired);
        PanelView.Visibility = Visibility.Visible;
        PanelDim.Visibility = Visibility.Visible;
        SlideX(PanelShift, 0, 300);
        FadeDim(PanelDim, 0.8, 300);
    }

    private void ClosePanel()
    {
        // Leaving the Plans panel asks the root to refresh; the returned task is not awaited.
        if (_activePanel == SidePanel.Plans)
            _root?.RefreshAfterForegroundAsync();
        // Cleared before the slide, so the completion check and OnSizeChanged treat the panel as
        // closed.
        _activePanel = null;
        SlideX(PanelShift, _panelWidth, 400);
        FadeDim(PanelDim, 0, 400, () =>
        {
            // A panel reopened during the 400 ms close stays visible.
            if (_activePanel == null)
            {
                PanelView.Visibility = Visibility.Collapsed;
                PanelDim.Visibility = Visibility.Collapsed;
            }
        });
    }

    private void OnPanelScrimTapped(object sender, TappedRoutedEventArgs e) => ClosePanel();

    /// <summary>
    /// There is no completion handler; the transform keeps the animation's end value because
    /// storyboards hold their final value by default.
    /// </summary>
    private static void SlideX(TranslateTransform t, double to, int ms)
    {
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(anim, t);
        Storyboard.SetTargetProperty(anim, "X");
        var sb = new Storyboard();
        sb.Children.Add(anim);
        sb.Begin();
    }

    /// <summary>
    /// The optional onDone runs when the storyboard completes; the close paths use it to collapse
    /// the overlays.
    /// </summary>
    private static void FadeDim(UIElement el, double to, int ms, Action? onDone = null)
    {
        var anim = new DoubleAnimation
        {
            To = to,
            Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(anim, el);
        Storyboard.SetTargetProperty(anim, "Opacity");
        var sb = new Storyboard();
        sb.Children.Add(anim);
        if (onDone != null) sb.Completed += (_, _) => onDone();
        sb.Begin();
    }
}
