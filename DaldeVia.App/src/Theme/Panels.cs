using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Theme;

/// <summary>
/// The side panels' shared building blocks: a titled section card, the rounded row used for
/// devices, payments and notifications, and the short date those rows show.
/// </summary>
public static class Panels
{
    /// <summary>
    /// "#Blinker" names the font family inside the packaged .ttf.
    /// </summary>
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    /// <summary>A section title above its body, on a faint rounded card.</summary>
    public static Border SectionCard(string title, double scale, UIElement body)
    {
        // Spacing, font size and padding grow with scale, but the corner radius stays fixed.
        var stack = new StackPanel { Spacing = 10 * scale };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = Blinker,
            FontSize = 15 * scale,
            Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xD1, 0xD3, 0xD6)),
        });
        stack.Children.Add(body);
        // An alpha of 10 out of 255 is about 4% white, a faint card over the dark background.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14 * scale),
            Margin = new Thickness(0, 0, 0, 12 * scale),
            Child = stack,
        };
    }

    /// <summary>One list row: a rounded, slightly lighter strip.</summary>
    public static Border DeviceRow(double scale, UIElement content) => new()
    {
        Background = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(12 * scale),
        Margin = new Thickness(0, 0, 0, 8 * scale),
        Child = content,
    };

    /// <summary>An ISO date-time as a short local date ("Mar 4, 2026"), or null when absent or unreadable.</summary>
    public static string? ShortDate(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? when.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
            : null;
}
