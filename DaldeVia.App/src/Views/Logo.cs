/*
 * Shows the wordmark image at a requested width and rebuilds its content whenever that width
 * changes. If building the image throws, it falls back to a text wordmark.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace DaldeVia.App.Views;

/// <summary>
/// White horizontal wordmark image, scaled to <see cref="LogoWidth"/>; falls back to a
/// styled text wordmark if the image can't be created.
/// </summary>
public sealed class Logo : UserControl
{
    /// <summary>
    /// Default width 200. Every change replaces the content entirely through Rebuild.
    /// </summary>
    public static readonly DependencyProperty LogoWidthProperty =
        DependencyProperty.Register(nameof(LogoWidth), typeof(double), typeof(Logo),
            new PropertyMetadata(200.0, OnLogoWidthChanged));

    public double LogoWidth
    {
        get => (double)GetValue(LogoWidthProperty);
        set => SetValue(LogoWidthProperty, value);
    }

    public Logo() => Rebuild();

    private static void OnLogoWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Logo logo) logo.Rebuild();
    }

    private void Rebuild()
    {
        // A non-positive width falls back to 200.
        var width = LogoWidth <= 0 ? 200 : LogoWidth;
        try
        {
            Content = new Image
            {
                Source = new BitmapImage(new Uri("ms-appx:///Assets/horizontal_white.png")),
                Stretch = Stretch.Uniform,
                Width = width
            };
        }
        catch
        {
            // The text size scales with the width; width 200 gives a font size of 36.
            Content = new TextBlock
            {
                Text = "FendeNix",
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_semibold.ttf#Blinker SemiBold"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = width * 0.18
            };
        }
    }
}
