/*
 * Builds a 48-pixel header row in code, with a tappable menu glyph, a logo, an empty stretching
 * column and a hidden "Upgrade" pill. Taps on the menu box and the pill are raised as
 * MenuRequested and UpgradeRequested with empty arguments. Configure sets padding, sizes and pill
 * visibility from a scale factor and a tier flag. The constructor calls it once with scale 1 and
 * no free tier, and callers can call it again to resize.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

public sealed class TopBar : UserControl
{
    private readonly Grid _menuBox = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly FontIcon _menuIcon = new FontIcon();
    private readonly Grid _logoBox = new Grid();
    private readonly Logo _logo = new Logo();
    private readonly Border _upgrade = new Border();

    public event EventHandler? MenuRequested;
    public event EventHandler? UpgradeRequested;

    public TopBar()
    {
        Height = 48;

        _menuIcon.Glyph = "\uE700";
        _menuIcon.FontFamily = new FontFamily("Segoe MDL2 Assets");
        _menuIcon.Foreground = new SolidColorBrush(Colors.White);
        _menuIcon.HorizontalAlignment = HorizontalAlignment.Center;
        _menuIcon.VerticalAlignment = VerticalAlignment.Center;
        _menuBox.Children.Add(_menuIcon);
        // Tap handlers are attached once here; Configure never touches them, so reconfiguring does
        // not duplicate events.
        _menuBox.Tapped += (_, _) => MenuRequested?.Invoke(this, EventArgs.Empty);

        _logoBox.Children.Add(_logo);
        _logo.HorizontalAlignment = HorizontalAlignment.Center;
        _logo.VerticalAlignment = VerticalAlignment.Center;

        // Alpha 0x1E over white gives a faint translucent pill background.
        _upgrade.Background = new SolidColorBrush(Color.FromArgb(0x1E, 255, 255, 255));
        _upgrade.CornerRadius = new CornerRadius(100);
        _upgrade.Padding = new Thickness(14, 8, 14, 8);
        _upgrade.VerticalAlignment = VerticalAlignment.Center;
        _upgrade.Child = new TextBlock
        {
            Text = "Upgrade",
            Foreground = new SolidColorBrush(Colors.White),
            FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_semibold.ttf#Blinker SemiBold"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
        };
        // Hidden by default; only Configure with isFreeTier true makes it visible.
        _upgrade.Visibility = Visibility.Collapsed;
        _upgrade.Tapped += (_, _) => UpgradeRequested?.Invoke(this, EventArgs.Empty);

        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // This empty star column takes the leftover width, pushing the pill in column 3 to the
        // right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_menuBox, 0);
        Grid.SetColumn(_logoBox, 1);
        Grid.SetColumn(_upgrade, 3);
        grid.Children.Add(_menuBox);
        grid.Children.Add(_logoBox);
        grid.Children.Add(_upgrade);
        Content = grid;

        // Applies default sizing so the bar lays out correctly even if the owner never calls
        // Configure.
        Configure(1.0, false);
    }

    public void Configure(double scale, bool isFreeTier)
    {
        // Zero or negative scales are treated as 1.0 rather than collapsing the layout.
        var s = scale <= 0 ? 1.0 : scale;
        Padding = new Thickness(10 * s, 0, 10 * s, 0);

        // The menu and logo boxes never go below 44 pixels; for example, scale 0.9 gives 40.5,
        // clamped to 44, while scale 1.2 gives 54.
        var boxSize = Math.Max(45 * s, 44);
        _menuBox.Width = boxSize;
        _menuBox.Height = boxSize;
        _menuIcon.FontSize = 32 * s;
        _logoBox.Height = boxSize;
        _logo.LogoWidth = 116 * s;
        _upgrade.Visibility = isFreeTier ? Visibility.Visible : Visibility.Collapsed;
    }
}
