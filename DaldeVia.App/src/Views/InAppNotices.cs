/*
 * Builds two in-app notification cards in code from shared helpers: a glass surface (acrylic
 * background under a non-hit-testable gradient highlight), a gradient icon badge and pill buttons.
 * UpdateBanner is a wide card whose two buttons raise DownloadClicked and LaterClicked; it stays
 * visible until Hide. MessageCard is a fixed-width toast that fades and slides in, drains a
 * progress bar, and hides itself when its storyboard completes or when tapped, after which it
 * raises Clicked. Callers add each card's Root to their layout; both start collapsed, and the text
 * expects FontFamily resources under the Blinker keys.
 */
using DaldeVia.Core.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using Windows.System;

namespace DaldeVia.App.Views;

/// <summary>
/// In-app glass notification cards, drawn inside the app's own window:
/// blurred card, icon badge, Blinker, countdown progress bar, slide-in/auto-dismiss.
///
/// Two card kinds share one style: the persistent update card (action buttons) and toast cards for
/// anything else.
/// </summary>
internal static class InAppNotices
{
    /// <summary>
    /// Each call makes a new brush, so no brush instance is shared between cards; FallbackColor is
    /// what is drawn when acrylic is not rendered, a near-opaque dark colour close to the tint.
    /// </summary>
    private static Brush GlassBrush()
    {
        var brush = new AcrylicBrush
        {
            TintColor = Windows.UI.Color.FromArgb(0xFF, 0x0E, 0x0E, 0x10),
            TintOpacity = 0.55,
            TintLuminosityOpacity = 0.65,
        };
        brush.FallbackColor = Windows.UI.Color.FromArgb(0xEB, 0x14, 0x15, 0x18);
        return brush;
    }

    // Top-down gradient hairline that catches the light like the design's card chrome.
    private static Border GlassHighlight(double radius)
    {
        // Relative coordinates (0,0) to (0,1) run the gradient top to bottom: faint white at the
        // top fades to transparent by 45% of the height, so only the upper part of the card is
        // lit.
        var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1) };
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), Offset = 0.45 });
        return new Border { Background = brush, CornerRadius = new CornerRadius(radius), IsHitTestVisible = false };
    }

    /// <summary>
    /// The highlight is added first, so it sits beneath the content in the Grid. The outer Border
    /// supplies the acrylic and a 1-pixel faint white edge with the same radius, so all three
    /// layers share corner shapes. Callers set size, margin and visibility on the returned Border.
    /// </summary>
    private static Border GlassCard(UIElement content, double radius, Thickness padding)
    {
        // Glass sits on its own layer; the content layer never loses hit-testing because the
        // highlight layer is non-hit-testable, so the card's buttons stay clickable.
        var surface = new Grid();
        surface.Children.Add(GlassHighlight(radius));
        surface.Children.Add(new Border { Child = content, Padding = padding });
        return new Border
        {
            Child = surface,
            Background = GlassBrush(),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(radius),
        };
    }

    /// <summary>
    /// Casts the application resource stored under key; a resource of another type throws
    /// InvalidCastException.
    /// </summary>
    private static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];

    /// <summary>
    /// A 36-by-36 rounded square with a diagonal white gradient (alpha 0x38 top-left to 0x0F
    /// bottom-right); the font list lets the glyph fall back to the second icon font when the first
    /// is not installed.
    /// </summary>
    private static Border IconBadge(string glyph)
    {
        var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF), Offset = 1 });
        return new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(11),
            Background = brush,
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Child = new FontIcon
            {
                Glyph = glyph,
                FontSize = 16,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                Foreground = new SolidColorBrush(Colors.White),
            },
        };
    }

    /// <summary>
    /// Primary buttons get a solid white fill with near-black text; secondary ones get a
    /// translucent white fill and border with text at alpha 0xCC, about 80% white.
    /// </summary>
    private static Button PillButton(string text, bool primary)
    {
        return new Button
        {
            Content = text,
            FontFamily = Font("BlinkerSemiBold"),
            FontSize = 13,
            Padding = new Thickness(15, 6, 15, 6),
            CornerRadius = new CornerRadius(11),
            Foreground = new SolidColorBrush(primary ? Windows.UI.Color.FromArgb(0xFF, 0x0C, 0x0D, 0x0F) : Windows.UI.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
            Background = new SolidColorBrush(primary ? Colors.White : Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)),
            BorderBrush = new SolidColorBrush(primary ? Colors.White : Windows.UI.Color.FromArgb(0x29, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>
    /// Three text tiers: titles fully opaque, body at alpha 0xAA (about 67%), muted text at 0x80
    /// (about 50%).
    /// </summary>
    private static readonly Windows.UI.Color TitleWhite = Colors.White;
    private static readonly Windows.UI.Color BodyWhite = Windows.UI.Color.FromArgb(0xAA, 0xFF, 0xFF, 0xFF);
    private static readonly Windows.UI.Color MutedWhite = Windows.UI.Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// Persistent card with no timer or animation: it only changes visibility through Show and
    /// Hide.
    /// </summary>
    public sealed class UpdateBanner
    {
        public Border Root { get; }
        public event Action? DownloadClicked;
        public event Action? LaterClicked;

        private readonly TextBlock _title;
        private readonly TextBlock _notes;

        /// <summary>
        /// The button handlers forward to the events with a null check, so clicks with no
        /// subscribers do nothing.
        /// </summary>
        public UpdateBanner()
        {
            _title = new TextBlock { FontFamily = Font("BlinkerBold"), FontSize = 15, Foreground = new SolidColorBrush(TitleWhite) };
            _notes = new TextBlock { FontFamily = Font("BlinkerRegular"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(BodyWhite) };

            var download = PillButton("Download", primary: true);
            var later = PillButton("Later", primary: false);
            download.Click += (_, _) => DownloadClicked?.Invoke();
            later.Click += (_, _) => LaterClicked?.Invoke();

            var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { _title, _notes } };
            // Columns are badge (auto), text (star), Download (auto), Later (auto); the text
            // column gets only the leftover width, so long notes wrap instead of pushing the
            // buttons off the card.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var badge = IconBadge("\uE896");
            Grid.SetColumn(badge, 0);
            Grid.SetColumn(textStack, 1);
            Grid.SetColumn(download, 2);
            Grid.SetColumn(later, 3);
            download.VerticalAlignment = VerticalAlignment.Center;
            later.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(badge);
            grid.Children.Add(textStack);
            grid.Children.Add(download);
            grid.Children.Add(later);

            // Margin leaves 16 pixels at the sides and 10 on top, and MaxWidth caps the card at
            // 620 on wide windows; it stays collapsed until Show.
            Root = GlassCard(grid, 16, new Thickness(14, 11, 14, 11));
            Root.Margin = new Thickness(16, 10, 16, 0);
            Root.MaxWidth = 620;
            Root.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Repeated calls only overwrite the text. Version "2.1.0" gives the title "Update
        /// available · v2.1.0"; null, empty or whitespace notes are replaced by a default sentence.
        /// </summary>
        public void Show(string version, string notes)
        {
            _title.Text = "Update available · v" + version;
            _notes.Text = string.IsNullOrWhiteSpace(notes) ? "A new version of FendeNix is ready to install." : notes;
            Root.Visibility = Visibility.Visible;
        }

        public void Hide() => Root.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Transient toast: each Show restarts the entry animation and countdown, and the card
    /// collapses itself when the countdown ends.
    /// </summary>
    public sealed class MessageCard
    {
        public Border Root { get; }
        public event Action? Clicked;

        /// <summary>
        /// Length of the progress drain; because the drain starts 0.2 s late and is the longest
        /// animation, the card stays up about 6.2 s.
        /// </summary>
        private const double ShowSeconds = 6;

        private readonly TextBlock _title;
        private readonly TextBlock _time;
        private readonly TextBlock _body;
        private readonly Rectangle _progress;
        /// <summary>
        /// Assigned as Root's RenderTransform; Show animates its Y to slide the card up into place.
        /// </summary>
        private readonly TranslateTransform _shift = new();
        /// <summary>
        /// The storyboard currently playing, kept so a new Show or a Hide can stop it.
        /// </summary>
        private Storyboard? _running;

        public MessageCard()
        {
            _title = new TextBlock { FontFamily = Font("BlinkerBold"), FontSize = 14.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(TitleWhite) };
            _time = new TextBlock { FontFamily = Font("BlinkerRegular"), FontSize = 11.5, Text = "now", Foreground = new SolidColorBrush(MutedWhite) };
            _body = new TextBlock { FontFamily = Font("BlinkerRegular"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = new SolidColorBrush(BodyWhite) };

            _progress = new Rectangle { Height = 3, RadiusX = 1.5, RadiusY = 1.5, HorizontalAlignment = HorizontalAlignment.Left, Fill = new SolidColorBrush(Colors.White) };
            var track = new Grid { Height = 3, Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(1.5), Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)) };
            track.Children.Add(_progress);

            var titleRow = new Grid { ColumnSpacing = 8 };
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_time, 1);
            titleRow.Children.Add(_title);
            titleRow.Children.Add(_time);

            var textStack = new StackPanel { Spacing = 2 };
            textStack.Children.Add(titleRow);
            textStack.Children.Add(_body);
            textStack.Children.Add(track);

            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badge = IconBadge("\uE789");
            badge.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(badge);
            grid.Children.Add(textStack);

            Root = GlassCard(grid, 20, new Thickness(13));
            Root.Width = 340;
            Root.Visibility = Visibility.Collapsed;
            Root.RenderTransform = _shift;
            Root.Opacity = 0;
            // Hide runs before Clicked, so the handler sees the card already collapsed with its
            // storyboard stopped.
            Root.Tapped += (_, _) =>
            {
                Hide();
                Clicked?.Invoke();
            };
        }

        public void Show(string title, string body)
        {
            // Stops any earlier run first so the new toast restarts its fade, slide and countdown
            // from the beginning.
            _running?.Stop();
            _title.Text = string.IsNullOrWhiteSpace(title) ? "FendeNix" : title;
            _body.Text = body ?? "";
            Root.Visibility = Visibility.Visible;
            // Forces a layout pass so ActualWidth reflects the now-visible card instead of the
            // collapsed size of 0.
            Root.UpdateLayout();
            // Subtracts 26 for the 13-pixel padding on both sides and 48 for the 36-pixel badge
            // plus 12-pixel column spacing: a 340-wide card gives 266. The floor of 1 keeps the
            // width positive if layout yields less.
            var width = Math.Max(1, Root.ActualWidth - 26 - 48);
            _progress.Width = width;

            // Fade 0 to 1 over 0.22 s and slide from 24 pixels below over 0.28 s, both eased; the
            // bar shrinks linearly from full width to 0 over ShowSeconds after a 0.2 s delay.
            // Width needs EnableDependentAnimation because it animates layout on the UI thread.
            var run = new Storyboard();
            run.Children.Add(Anim(Root, "Opacity", 0, 1, 0.22, 0));
            run.Children.Add(Anim(_shift, "Y", 24, 0, 0.28, 0));
            run.Children.Add(Anim(_progress, "Width", width, 0, ShowSeconds, 0.2, enableDependent: true));
            // Completed fires after the longest child ends, here the progress drain at about 6.2
            // s.
            run.Completed += (_, _) => Hide();
            _running = run;
            run.Begin();
        }

        /// <summary>
        /// Stopping returns animated values to their base values; Opacity is then set to 0
        /// explicitly so the next Show fades in from hidden. With nothing running it just
        /// re-collapses the card.
        /// </summary>
        public void Hide()
        {
            _running?.Stop();
            _running = null;
            Root.Opacity = 0;
            Root.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// prop is a property path string resolved on target. Ease-out is added only to independent
        /// animations, so the dependent progress-bar animation drains at a constant rate.
        /// </summary>
        private static DoubleAnimation Anim(DependencyObject target, string prop, double from, double to, double seconds, double delay, bool enableDependent = false)
        {
            var anim = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromSeconds(seconds)), BeginTime = TimeSpan.FromSeconds(delay), EnableDependentAnimation = enableDependent };
            if (!enableDependent) anim.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, prop);
            return anim;
        }
    }
}
