using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaldeVia.App.Views;

// The app's shared loading indicator: an active ProgressRing with a settable diameter and color.
public sealed class ApexSpinner : UserControl
{
    /// <summary>
    /// Sizes are in the same units as Width and Height.
    /// </summary>
    public const double Inline = 16;
    public const double Panel = 40;

    public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
        nameof(Diameter), typeof(double), typeof(ApexSpinner),
        new PropertyMetadata(Panel, (d, e) =>
        {
            var ring = ((ApexSpinner)d)._ring;
            ring.Width = (double)e.NewValue;
            ring.Height = (double)e.NewValue;
        }));

    public static readonly DependencyProperty RingColorProperty = DependencyProperty.Register(
        nameof(RingColor), typeof(Brush), typeof(ApexSpinner),
        new PropertyMetadata(new SolidColorBrush(Colors.White), (d, e) => ((ApexSpinner)d)._ring.Foreground = (Brush)e.NewValue));

    /// <summary>
    /// Created in the field initializer so it exists before any property callback can run.
    /// </summary>
    private readonly ProgressRing _ring = new();

    /// <summary>
    /// Initial size and color are copied here because the change callbacks never fire for default
    /// values, so an unchanged Diameter would otherwise leave the ring unsized.
    /// </summary>
    public ApexSpinner()
    {
        _ring.IsActive = true;
        _ring.Width = Diameter;
        _ring.Height = Diameter;
        _ring.Foreground = RingColor;
        Content = _ring;
    }

    // Sets both width and height. Default 40 (Panel). Inline loaders use 16 (Inline).
    public double Diameter
    {
        get => (double)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    // The ring's color. Default white; the white Save button flips it to black.
    public Brush RingColor
    {
        get => (Brush)GetValue(RingColorProperty);
        set => SetValue(RingColorProperty, value);
    }
}
