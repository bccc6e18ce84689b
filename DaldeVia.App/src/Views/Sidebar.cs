using System;
using DaldeVia.Core.Data.Model;
using DaldeVia.Core.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// The slide-in menu: the signed-in profile (avatar, name, address) above one row per side
/// panel, in <see cref="SidePanelTitles.All"/> order. A tap raises <see cref="PanelSelected"/>.
/// </summary>
public sealed class Sidebar : UserControl
{
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    private readonly StackPanel _root = new();
    private UserProfile? _profile;
    private double _scale = 1.0;

    public event Action<SidePanel>? PanelSelected;

    public Sidebar()
    {
        VerticalAlignment = VerticalAlignment.Stretch;
        Content = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0xF2, 0x0B, 0x0B, 0x0B)),
            Padding = new Thickness(15, 25, 15, 0),
            Children = { new ScrollViewer { Content = _root, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden } },
        };
        Render();
    }

    /// <summary>Applies the menu width and glyph scale.</summary>
    public void Configure(double widthDp, double scale)
    {
        Width = widthDp;
        // A non-positive scale falls back to 1.0, so sizes never collapse to zero or turn
        // negative.
        _scale = scale <= 0 ? 1.0 : scale;
        Render();
    }

    public void SetProfile(UserProfile? profile)
    {
        _profile = profile;
        Render();
    }

    /// <summary>
    /// Everything is rebuilt on each scale or profile change. Old rows are dropped with their
    /// handlers, so taps are never raised twice.
    /// </summary>
    private void Render()
    {
        _root.Spacing = 6 * _scale;
        _root.Children.Clear();
        _root.Children.Add(ProfileHeader());
        foreach (var panel in SidePanelTitles.All)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12 * _scale, 10 * _scale, 12 * _scale, 10 * _scale),
                Background = new SolidColorBrush(Colors.Transparent),
                Child = new TextBlock
                {
                    Text = SidePanelTitles.MenuLabelOf(panel),
                    FontFamily = Blinker,
                    FontSize = 16 * _scale,
                    Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xD1, 0xD3, 0xD6)),
                },
            };
            // Each iteration captures its own panel value, so every row reports its own panel.
            // Handled keeps the tap from bubbling further.
            row.Tapped += (_, e) => { e.Handled = true; PanelSelected?.Invoke(panel); };
            _root.Children.Add(row);
        }
    }

    // Avatar + identity, drawn as AccountScreen draws them.
    private UIElement ProfileHeader()
    {
        var name = _profile?.FullName;
        var avatar = new Grid
        {
            Width = 44 * _scale, Height = 44 * _scale,
            CornerRadius = new CornerRadius(22 * _scale),
            Background = AvatarStyle.Color(name),
            Children =
            {
                new TextBlock
                {
                    // Initials are up to the first two characters, upper-cased: "ana" gives "AN"
                    // and "J" gives "J". A null or empty name shows "?".
                    Text = !string.IsNullOrEmpty(name) ? name.Substring(0, Math.Min(2, name.Length)).ToUpperInvariant() : "?",
                    Foreground = new SolidColorBrush(Colors.White),
                    FontFamily = Blinker, FontSize = 16 * _scale,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        var identity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // With no profile, the name and email each show a dash placeholder.
        identity.Children.Add(new TextBlock { Text = name ?? "—", FontFamily = Blinker, FontSize = 14 * _scale, Foreground = new SolidColorBrush(Colors.White) });
        identity.Children.Add(new TextBlock
        {
            Text = _profile?.Email ?? "—", FontFamily = Blinker, FontSize = 12 * _scale,
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xAC, 0xAC, 0xAC)),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12 * _scale,
            Margin = new Thickness(0, 0, 0, 14 * _scale),
        };
        header.Children.Add(avatar);
        header.Children.Add(identity);
        return header;
    }
}
