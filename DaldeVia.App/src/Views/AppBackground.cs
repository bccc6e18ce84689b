/*
 * Paints a background that takes no pointer input. The layers are a black base, two faint white
 * radial glows near the upper-left and lower-right, a world map image and a texture image. They
 * sit in one Grid in that order, so later layers draw over earlier ones. The constructor builds
 * the brushes and loads both images, and OnSizeChanged recomputes the glow radii and the image
 * sizes from the new size on every resize. If creating an image source throws, that image is
 * collapsed so construction still completes.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using Windows.Foundation;
using Windows.UI;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DaldeVia.App.Views;

// The screen background: black base + radial glows + world map + C321 texture, sized for the
// current window.
public sealed class AppBackground : UserControl
{
    private const double MapWidthFraction = 0.85; // of the window width
    private const double MapAspectRatio = 1.5;
    private const double MapTopOffsetFraction = 0.15; // of the window height
    private const double MapOpacity = 0.2;
    private const double TextureOpacity = 0.1;
    private const double C321AspectRatio = 0.5625;

    private readonly Grid _root = new();
    private readonly Rectangle _base = new();
    private readonly Rectangle _upperLeftGlow = new();
    private readonly Rectangle _lowerRightGlow = new();
    private readonly Image _map = new();
    private readonly Image _texture = new();

    public AppBackground()
    {
        // The background is not a hit-test target, so taps and clicks on it are not captured by
        // this control.
        IsHitTestVisible = false;
        _base.Fill = new SolidColorBrush(Colors.Black);
        // Alphas 0x0F and 0x0A give about 6% and 4% white at the centre, fading to transparent.
        // The centres sit at fractions of the view, so the upper-left glow is at 15% across and
        // 20% down.
        _upperLeftGlow.Fill = MakeRadial(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF), 0.15, 0.2);
        _lowerRightGlow.Fill = MakeRadial(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF), 0.85, 0.75);

        _map.Opacity = MapOpacity;
        _map.Stretch = Stretch.Uniform;
        _map.HorizontalAlignment = HorizontalAlignment.Center;
        _map.VerticalAlignment = VerticalAlignment.Top;

        _texture.Opacity = TextureOpacity;
        _texture.Stretch = Stretch.Uniform;
        _texture.HorizontalAlignment = HorizontalAlignment.Center;
        _texture.VerticalAlignment = VerticalAlignment.Bottom;

        TrySetSource(_map, "ms-appx:///Assets/map.png");
        TrySetSource(_texture, "ms-appx:///Assets/c321.jpg");

        _root.Children.Add(_base);
        _root.Children.Add(_upperLeftGlow);
        _root.Children.Add(_lowerRightGlow);
        _root.Children.Add(_map);
        _root.Children.Add(_texture);
        Content = _root;

        SizeChanged += OnSizeChanged;
    }

    // A radial gradient anchored at a fraction of the view, white-to-transparent. Sized
    // in OnSizeChanged since the brush's radius is relative to the element it fills.
    private static Brush MakeRadial(Color inner, double cx, double cy)
    {
        var brush = new RadialGradientBrush
        {
            Center = new Point(cx, cy),
            GradientOrigin = new Point(cx, cy),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        brush.GradientStops.Add(new GradientStop { Color = inner, Offset = 0.0 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), Offset = 1.0 });
        return brush;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        double w = e.NewSize.Width, h = e.NewSize.Height;
        // A zero size can arrive before layout; without this guard, SetRadius would divide by
        // zero.
        if (w <= 0 || h <= 0)
            return;

        // Radial gradient radii in px, converted to the 0-1 brush space.
        SetRadius(_upperLeftGlow, 420, w, h);
        SetRadius(_lowerRightGlow, 460, w, h);

        // For a 1200x800 window, the map is 1020 wide and 680 tall, with a 120 top margin.
        double mapW = w * MapWidthFraction;
        _map.Width = mapW;
        _map.Height = mapW / MapAspectRatio;
        _map.Margin = new Thickness(0, h * MapTopOffsetFraction, 0, 0);

        _texture.Width = w;
        // The texture box spans the full width with a 0.5625 aspect, so 1200 wide gives about 2133
        // tall, which is taller than the window.
        _texture.Height = w / C321AspectRatio;
    }

    private static void SetRadius(Rectangle target, double radiusPx, double w, double h)
    {
        if (target.Fill is RadialGradientBrush brush)
        {
            // The radius is divided per axis so the glow stays circular in pixels: 420 on 1200x800
            // gives RadiusX 0.35 and RadiusY 0.525.
            brush.RadiusX = radiusPx / w;
            brush.RadiusY = radiusPx / h;
        }
    }

    private static void TrySetSource(Image image, string uri)
    {
        // If building the Uri or the BitmapImage throws, the image is hidden instead of the
        // exception propagating.
        try { image.Source = new BitmapImage(new Uri(uri)); } catch { image.Visibility = Visibility.Collapsed; }
    }
}
