/*
 * Builds a horizontally scrolling strip of server flags in which the item nearest the viewport
 * centre is enlarged and reported as the selection. SetServers stores the list and calls Rebuild.
 * Rebuild sizes everything from ScreenWidthDp, creates one ServerItem per server and, on a later
 * dispatcher pass, scrolls the selected server to the centre. Every scroll change and resize runs
 * UpdateActive, which finds the nearest item, toggles highlights and edge fades, and restarts a
 * debounce timer whose tick raises SelectionChanged; taps raise it directly. Item centres are
 * computed arithmetically from side padding, fixed item width and spacing rather than measured, so
 * those fields must match what the row actually lays out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace DaldeVia.App.Views;

/// <summary>
/// Centered, snapping carousel of server locations: a flag for each server that scales up
/// and shows its name below when it hits the center. Each item's WIDTH stays fixed at the
/// un-scaled size while the flag scales beyond it, so widening the center item never pushes
/// the others. Driven by a horizontal ScrollViewer; the center item is the one nearest the
/// viewport centre.
/// </summary>
public sealed class LocationCarousel : UserControl
{
    /// <summary>
    /// The default of 400 falls in the smallest breakpoint. Any change rebuilds all items, since
    /// item size, spacing and section height all derive from this value.
    /// </summary>
    public static readonly DependencyProperty ScreenWidthDpProperty =
        DependencyProperty.Register(nameof(ScreenWidthDp), typeof(double), typeof(LocationCarousel),
            new PropertyMetadata(400.0, (d, _) => ((LocationCarousel)d).Rebuild()));

    /// <summary>Drives responsive flag/section sizing.</summary>
    public double ScreenWidthDp
    {
        get => (double)GetValue(ScreenWidthDpProperty);
        set => SetValue(ScreenWidthDpProperty, value);
    }

    /// <summary>
    /// _row is the scroll content. Its Padding and Spacing are mirrored by _sidePadding and
    /// _spacing, which the position maths in CenterXOf relies on.
    /// </summary>
    private readonly ScrollViewer _scroll = new();
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Kept index-aligned with _servers because Rebuild fills both in the same order. Tap and
    /// debounce handlers turn an item index into its server this way.
    /// </summary>
    private readonly List<ServerItem> _items = new();

    private IReadOnlyList<VpnServer> _servers = Array.Empty<VpnServer>();
    /// <summary>
    /// -1 means nothing is selected yet. Rebuild then centres index 0, because IndexOfId returns -1
    /// for it.
    /// </summary>
    public int SelectedServerId { get; set; } = -1;

    /// <summary>
    /// Index of the currently highlighted item. Resetting it to -1 makes the next UpdateActive
    /// treat the nearest item as a change and re-apply highlights.
    /// </summary>
    private int _centeredIndex = -1;
    /// <summary>
    /// Latest centred index waiting for the debounce tick. Only the value present when the timer
    /// fires is selected.
    /// </summary>
    private int _pendingIndex = -1;
    private double _itemSize;     // flag diameter
    private double _reservedWidth; // un-scaled item width
    private double _spacing;       // row gap
    private double _sidePadding;   // centres the first/last item
    private DispatcherTimer? _debounce;

    public LocationCarousel()
    {
        // Horizontal-only scrolling with the bar hidden; the strip is moved by swiping or by
        // tapping an item.
        _scroll.HorizontalScrollMode = ScrollMode.Enabled;
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        _scroll.VerticalScrollMode = ScrollMode.Disabled;
        _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroll.ZoomMode = ZoomMode.Disabled;
        _scroll.Content = _row;
        // Programmatic ChangeView calls from CenterOn also arrive here, so snapping and initial
        // centring update highlights too.
        _scroll.ViewChanged += OnViewChanged;

        _row.VerticalAlignment = VerticalAlignment.Center;
        Content = _scroll;
        // A width change alters the side padding needed to centre the first and last items.
        SizeChanged += delegate { Relayout(); };
    }

    /// <summary>Raised when the center item switches to a different server.</summary>
    public event Action<VpnServer>? SelectionChanged;

    /// <summary>
    /// The early return compares only the selected id and the server Ids in order. A list with the
    /// same Ids in the same order but other changed fields does not rebuild.
    /// </summary>
    public void SetServers(IReadOnlyList<VpnServer> servers, int selectedServerId)
    {
        ApexLog.D("Location", $"SetServers passedSel={selectedServerId} curSel={SelectedServerId} sameList={SameServerIds(_servers, servers)} count={servers.Count}");
        // Skip a redundant rebuild: rebuilding restarts the initial centring and
        // snaps the centred item, fighting a swipe that already landed on a new server.
        if (SelectedServerId == selectedServerId && SameServerIds(_servers, servers))
            return;
        _servers = servers;
        SelectedServerId = selectedServerId;
        Rebuild();
    }

    /// <summary>
    /// Order-sensitive comparison of Id only; the same Ids in a different order count as different.
    /// </summary>
    private static bool SameServerIds(IReadOnlyList<VpnServer> a, IReadOnlyList<VpnServer> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++) if (a[i].Id != b[i].Id) return false;
        return true;
    }

    // ---------- Responsive sizing ----------

    private static double ItemSizeFor(double w) => w switch
    {
        < 600 => 45,
        < 1025 => 60,
        < 1441 => 75,
        < 1741 => 85,
        _ => 100
    };

    /// <summary>
    /// Section height = 2*itemSize + 40, computed from the item size alone.
    /// </summary>
    public static double SectionHeightFor(double w) => ItemSizeFor(w) * 2 + 40;

    /// <summary>
    /// Content padding = 0 / 21 / 42 / 63 by width breakpoint; pushes the block down.
    /// </summary>
    public static double ContentVerticalOffsetFor(double w) => w switch
    {
        < 600 => 0,
        < 1025 => 21,
        < 1441 => 42,
        _ => 63
    };

    /// <summary>
    /// Names longer than maxLength are replaced by the upper-cased code. An 11-character name shows
    /// its code, while a 10-character name is kept as is.
    /// </summary>
    private static string DisplayName(string country, string code, int maxLength = 10)
        => country.Length > maxLength ? code.ToUpperInvariant() : country;
    private void Rebuild()
    {
        // Example: ScreenWidthDp 800 gives itemSize 60, reserved width 96, spacing 30 (60 * 0.5
        // equals the 30 floor) and section height 160.
        _itemSize = ItemSizeFor(ScreenWidthDp);
        _reservedWidth = _itemSize * 1.6;                 // room for the widest name
        _spacing = Math.Max(30, _itemSize * 0.5);
        Height = SectionHeightFor(ScreenWidthDp);
        _row.Spacing = _spacing;

        // Old items are discarded together with their Tapped handlers. _centeredIndex is reset
        // below so the new items receive their highlight.
        _row.Children.Clear();
        _items.Clear();

        foreach (var server in _servers)
        {
            var item = new ServerItem(server, _itemSize, _reservedWidth,
                DisplayName(server.Country, server.CountryCode));
            // The handler captures the item itself. OnItemTapped looks up the item's index in
            // _items at tap time.
            item.Tapped += delegate { OnItemTapped(item); };
            _items.Add(item);
            _row.Children.Add(item);
        }

        // Relayout runs before centring so _sidePadding is current for CenterXOf. On a first build
        // ActualWidth may still be 0; Relayout then returns early and the later SizeChanged sets
        // the padding.
        Relayout();
        _centeredIndex = -1;
        // An unknown selection id falls back to the first item.
        var idx = Math.Max(0, IndexOfId(SelectedServerId));
        ApexLog.D("Location", $"Rebuild center idx={idx} sel={SelectedServerId} rawIdx={IndexOfId(SelectedServerId)}");
        // Centring is queued to a later dispatcher pass so the new children can be laid out before
        // ChangeView runs.
        DispatcherQueue.TryEnqueue(() =>
        {
            CenterOn(idx, animate: false);
            UpdateActive();
        });
    }

    private void Relayout()
    {
        if (ActualWidth <= 0) return;
        // The padding puts the first item's centre at half the control width. For example, width
        // 800 with reserved width 96 gives 800/2 - 48 = 352; narrow controls get the 60 minimum
        // instead.
        _sidePadding = Math.Max(60, ActualWidth / 2 - _reservedWidth / 2);
        _row.Padding = new Thickness(_sidePadding, 0, _sidePadding, 0);
        UpdateActive();
    }

    private int IndexOfId(int id)
    {
        for (var i = 0; i < _servers.Count; i++) if (_servers[i].Id == id) return i;
        return -1;
    }

    // ---------- Scrolling / centering ----------

    private double CenterXOf(int index) =>
        _sidePadding + index * (_reservedWidth + _spacing) + _reservedWidth / 2;

    private void CenterOn(int index, bool animate)
    {
        if (index < 0 || index >= _items.Count) return;
        // The target offset puts the item's centre in the middle of the viewport. Example: padding
        // 352, reserved width 96, spacing 30 and index 2 give a centre of 352 + 2*126 + 48 = 652,
        // so a viewport of 800 gives an offset of 252. Negative targets are clamped to 0.
        var target = CenterXOf(index) - _scroll.ViewportWidth / 2;
        _scroll.ChangeView(Math.Max(0, target), null, null, disableAnimation: !animate);
    }

    private void OnViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        // While scrolling is in progress only highlights follow. When the scroll settles, the
        // nearest item is re-centred with an animation.
        UpdateActive();
        // Snap to the nearest item when a manual swipe settles.
        if (!e.IsIntermediate && _centeredIndex >= 0)
            CenterOn(_centeredIndex, animate: true);
    }

    private void UpdateActive()
    {
        // Nothing is done before items exist or before the ScrollViewer has a viewport width; the
        // width check also keeps the fade division below away from zero.
        if (_items.Count == 0 || _scroll.ViewportWidth <= 0) return;
        var viewportCenter = _scroll.HorizontalOffset + _scroll.ViewportWidth / 2;

        // A linear scan over the computed centres. Ties keep the lower index, because only a
        // strictly smaller distance replaces the best.
        var bestIndex = -1;
        var bestDist = double.MaxValue;
        for (var i = 0; i < _items.Count; i++)
        {
            var dist = Math.Abs(CenterXOf(i) - viewportCenter);
            if (dist < bestDist) { bestDist = dist; bestIndex = i; }
        }

        // Highlights and selection are touched only when the nearest item changes, so scrolling
        // within one item restarts neither the animations nor the debounce.
        if (bestIndex != _centeredIndex)
        {
            _centeredIndex = bestIndex;
            for (var i = 0; i < _items.Count; i++) _items[i].SetActive(i == bestIndex, animate: true);
            QueueSelection(bestIndex);
        }

        // Subtle fade of the items near the edges, no slide.
        for (var i = 0; i < _items.Count; i++)
        {
            // The fraction of the viewport width at which the item centre sits: 0 is the left edge
            // and 1 is the right edge.
            var relative = (CenterXOf(i) - _scroll.HorizontalOffset) / _scroll.ViewportWidth;
            _items[i].Opacity = EdgeFade(relative);
        }
    }

    /// <summary>0..1 opacity ramp by viewport position.</summary>
    private static double EdgeFade(double f)
    {
        // Centres at or beyond an edge are hidden. Within 12% of an edge the opacity ramps
        // linearly, so f = 0.06 and f = 0.94 both give 0.5.
        if (f <= 0 || f >= 1) return 0;
        if (f < 0.12) return f / 0.12;
        if (f > 0.88) return (1 - f) / 0.12;
        return 1;
    }

    private void QueueSelection(int index)
    {
        // Each call restarts the timer. A stream of centre changes during a swipe therefore raises
        // SelectionChanged once, 120 ms after the last change.
        _pendingIndex = index;
        _debounce ??= CreateDebounce();
        _debounce.Stop();
        _debounce.Start();
    }

    private DispatcherTimer CreateDebounce()
    {
        // 120 ms debounce so the selection only follows once scrolling settles.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        // The tick stops the timer, so it fires once per Start. It checks that the pending index
        // is still inside the current server list, since Rebuild may have replaced that list.
        timer.Tick += delegate
        {
            timer.Stop();
            if (_pendingIndex >= 0 && _pendingIndex < _servers.Count)
            {
                var server = _servers[_pendingIndex];
                // Landing back on the already selected server raises no event.
                if (server.Id != SelectedServerId)
                {
                    SelectedServerId = server.Id;
                    SelectionChanged?.Invoke(server);
                }
            }
        };
        return timer;
    }

    private void OnItemTapped(ServerItem item)
    {
        var index = _items.IndexOf(item);
        // Ignores an item that is no longer in _items, such as one from a list replaced by
        // Rebuild.
        if (index < 0) return;
        // A tap selects immediately, then centres (no debounce on tap).
        var server = _servers[index];
        // Because SelectedServerId is set before centring, the debounce tick caused by the
        // resulting scroll finds the same id and stays silent.
        SelectedServerId = server.Id;
        SelectionChanged?.Invoke(server);
        CenterOn(index, animate: true);
    }

    // =========================================================
    // One carousel item
    // =========================================================
    private sealed class ServerItem : UserControl
    {
        // Duration of every switch animation.
        private const int Ms = 350;

        /// <summary>
        /// The flag box sits above the label. Spacing is animated between 6 and 10 on activation.
        /// </summary>
        private readonly Microsoft.UI.Xaml.Controls.StackPanel _column = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Vertical,
            Spacing = 6
        };
        private readonly Microsoft.UI.Xaml.Controls.Grid _flagBox = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        private readonly Microsoft.UI.Xaml.Controls.Border _flagBorder = new();
        /// <summary>
        /// A second circle layered over the flag. It stays invisible until activation fades it to
        /// 0.25, and its 2 px margin insets it from the flag border.
        /// </summary>
        private readonly Microsoft.UI.Xaml.Controls.Border _ring = new();
        private readonly FlagImage _flag = new();
        private readonly TextBlock _label = new();
        private readonly ScaleTransform _labelScale = new();
        private readonly TranslateTransform _labelTranslate = new();
        private readonly ScaleTransform _flagScale = new();
        /// <summary>
        /// Stays null until AttachShadow succeeds; SetActive checks for null before using it.
        /// </summary>
        private DropShadow? _shadow;

        private readonly double _itemSize;

        public ServerItem(VpnServer server, double itemSize, double reservedWidth, string name)
        {
            _itemSize = itemSize;
            // The item is as wide as the reserved width, not the flag size. This leaves room for
            // the label and matches the positions CenterXOf assumes.
            Width = reservedWidth;
            // Never Stretch: a full-height item would scale its own flag wider than its row.
            VerticalAlignment = VerticalAlignment.Center;

            _flag.CountryCode = server.CountryCode;
            // 0.2 matches SetActive's inactive value, so the first activation starts from the same
            // point.
            _flag.Saturation = 0.2;

            // The initial radius is large enough to round the box. The SizeChanged handler below
            // replaces it with exactly half the actual width.
            _flagBorder.CornerRadius = new CornerRadius(itemSize);
            _flagBorder.BorderBrush = new SolidColorBrush(Colors.White);
            _flagBorder.BorderThickness = new Thickness(2);
            _flagBorder.Child = _flag;
            _flagBorder.Opacity = 0.9;
            // Keep a perfect circle whatever size the border ends up with.
            _flagBorder.SizeChanged += delegate { _flagBorder.CornerRadius = new CornerRadius(_flagBorder.ActualWidth / 2); };

            _ring.BorderBrush = new SolidColorBrush(Colors.White);
            _ring.BorderThickness = new Thickness(2);
            _ring.Margin = new Thickness(2);
            _ring.Opacity = 0;
            _ring.SizeChanged += delegate { _ring.CornerRadius = new CornerRadius(_ring.ActualWidth / 2); };

            // The box keeps a fixed itemSize and carries the scale transform around its centre.
            // Flag and ring therefore grow together without changing the measured layout.
            _flagBox.Width = itemSize;
            _flagBox.Height = itemSize;
            _flagBox.RenderTransformOrigin = new Point(0.5, 0.5);
            _flagBox.RenderTransform = _flagScale;
            _flagBox.Children.Add(_flagBorder);
            _flagBox.Children.Add(_ring);

            _label.Text = name;
            _label.FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
            _label.FontSize = 11;
            _label.Foreground = new SolidColorBrush(Colors.White);
            _label.Opacity = 0.7;
            _label.TextTrimming = TextTrimming.CharacterEllipsis;
            _label.MaxLines = 1;
            _label.HorizontalAlignment = HorizontalAlignment.Center;
            _label.RenderTransformOrigin = new Point(0.5, 0.5);
            // The scale is applied before the translate in this group, so the downward shift is
            // not scaled.
            var labelTransforms = new TransformGroup();
            labelTransforms.Children.Add(_labelScale);
            labelTransforms.Children.Add(_labelTranslate);
            _label.RenderTransform = labelTransforms;

            _column.Children.Add(_flagBox);
            _column.Children.Add(_label);
            Content = _column;

            // Soft elevation shadow behind the flag circle.
            Loaded += delegate { AttachShadow(); };
        }

        private void AttachShadow()
        {
            try
            {
                // The shadow is a sprite the size of the flag box, attached as the box's child
                // visual. The catch makes any failure leave _shadow null.
                var compositor = ElementCompositionPreview.GetElementVisual(_flagBorder).Compositor;
                _shadow = compositor.CreateDropShadow();
                _shadow.Color = Colors.Black;
                _shadow.Opacity = 0.35f;
                _shadow.BlurRadius = 9f;
                var sprite = compositor.CreateSpriteVisual();
                // Uses the box's set Width and Height (itemSize) rather than its actual size, so
                // the sprite does not follow the render scale.
                sprite.Size = new System.Numerics.Vector2((float)_flagBox.Width, (float)_flagBox.Height);
                sprite.Shadow = _shadow;
                ElementCompositionPreview.SetElementChildVisual(_flagBox, sprite);
            }
            catch
            {
                // Shadow is cosmetic; skip quietly if composition isn't available.
            }
        }

        /// <summary>Scale up, show the white ring + name when this item is centered.</summary>
        public void SetActive(bool active, bool animate)
        {
            // Selected flag is 1.5x, applied as a RenderTransform so the measured
            // width stays fixed and the neighbours never move.
            var scale = active ? 1.5 : 1.0;
            // All properties change in parallel with the same 350 ms ease, so flag, ring, spacing
            // and label move together.
            AnimateDouble(_flagScale, "ScaleX", scale, animate);
            AnimateDouble(_flagScale, "ScaleY", scale, animate);
            AnimateDouble(_flag, "Saturation", active ? 0.95 : 0.2, animate);
            AnimateDouble(_flagBorder, "Opacity", active ? 1.0 : 0.9, animate);
            AnimateDouble(_ring, "Opacity", active ? 0.25 : 0, animate);
            AnimateDouble(_column, "Spacing", active ? 10 : 6, animate);
            AnimateDouble(_label, "Opacity", active ? 0.9 : 0.7, animate);
            // Selected name grows from 11 to 16 px and moves down.
            var nameScale = active ? 16.0 / 11 : 1.0;
            // 16/11 ≈ 1.455 makes the 11 px text look like 16 px without changing the measured
            // size.
            AnimateDouble(_labelScale, "ScaleX", nameScale, animate);
            AnimateDouble(_labelScale, "ScaleY", nameScale, animate);
            // Drops the label by a quarter of the flag size, e.g. 15 px for a 60 px flag. That is
            // how far the 1.5x flag now reaches below its box.
            AnimateDouble(_labelTranslate, "Y", active ? _itemSize * 0.25 : 0, animate);
            // The shadow blur is switched at once, not animated.
            if (_shadow != null) _shadow.BlurRadius = active ? 14f : 9f;
        }

        // Saturation is tweened on the UI thread with an ease-in-out curve; one
        // tweener per FlagImage, a new switch stops the running one.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FlagImage, DispatcherQueueTimer> _satTweens = new();
        private static void TweenSaturation(FlagImage flag, double to)
        {
            var q = flag.DispatcherQueue;
            // Any running tween for this flag is stopped first, so the new one starts from the
            // current mid-tween value.
            if (_satTweens.TryGetValue(flag, out var existing)) { existing.Stop(); _satTweens.Remove(flag); }
            var from = flag.Saturation;
            // Without a dispatcher queue, or when there is no change, the value is set directly.
            if (q == null || Math.Abs(to - from) < 1e-9) { flag.Saturation = to; return; }
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            var start = DateTimeOffset.UtcNow;
            var timer = q.CreateTimer();
            // About 60 ticks per second. Progress comes from elapsed wall time, not tick count, so
            // slow ticks still finish at 350 ms.
            timer.Interval = TimeSpan.FromMilliseconds(16);
            timer.IsRepeating = true;
            timer.Tick += (t, _) =>
            {
                var p = Math.Clamp((DateTimeOffset.UtcNow - start).TotalMilliseconds / Ms, 0, 1);
                flag.Saturation = from + (to - from) * ease.Ease(p);
                // The final tick writes the exact target value and drops the table entry.
                if (p >= 1) { t.Stop(); _satTweens.Remove(flag); flag.Saturation = to; }
            };
            _satTweens.AddOrUpdate(flag, timer);
            timer.Start();
        }

        private static void AnimateDouble(DependencyObject target, string path, double to, bool animate)
        {
            // Saturation on a FlagImage always goes through the timer tweener, both for instant
            // and for animated calls.
            if (target is FlagImage fi && path == "Saturation")
            {
                if (animate) TweenSaturation(fi, to);
                else fi.Saturation = to;
                return;
            }
            // Instant: set properties directly, never through a Storyboard.
            if (!animate)
            {
                // Only the listed type and property pairs are set directly; any other combination
                // falls through to the Storyboard below.
                switch (target)
                {
                    case FrameworkElement fe when path == "Width":
                        fe.Width = to;
                        return;
                    case FrameworkElement fe when path == "Height":
                        fe.Height = to;
                        return;
                    case UIElement u when path == "Opacity":
                        u.Opacity = to;
                        return;
                    case StackPanel sp when path == "Spacing":
                        sp.Spacing = to;
                        return;
                    case FlagImage flagImage when path == "Saturation":
                        flagImage.Saturation = to;
                        return;
                    case ScaleTransform st when path == "ScaleX":
                        st.ScaleX = to;
                        return;
                    case ScaleTransform st when path == "ScaleY":
                        st.ScaleY = to;
                        return;
                    case TranslateTransform tt when path == "Y":
                        tt.Y = to;
                        return;
                }
            }

            // Ease-in-out over the shared switch duration.
            var animation = new DoubleAnimation
            {
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(Ms)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                EnableDependentAnimation = true
            };
            // Each call builds its own Storyboard. EnableDependentAnimation is required for
            // layout-affecting properties such as Spacing.
            var storyboard = new Storyboard();
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, path);
            storyboard.Children.Add(animation);
            storyboard.Begin();
        }
    }
}
