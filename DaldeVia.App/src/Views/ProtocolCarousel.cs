using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaldeVia.App.Views;

/// <summary>
/// The selected server's protocols as a centered, scrollable row of chips; the selected chip is
/// filled white. Labels match the power section's (apexcore shows as ASTROCORE). A tap selects
/// that protocol and raises <see cref="SelectionChanged"/>.
/// </summary>
public sealed class ProtocolCarousel : UserControl
{
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(double), typeof(ProtocolCarousel),
        new PropertyMetadata(1.0, (d, _) => ((ProtocolCarousel)d).Render()));

    public static readonly DependencyProperty ScreenWidthDpProperty = DependencyProperty.Register(
        nameof(ScreenWidthDp), typeof(double), typeof(ProtocolCarousel),
        new PropertyMetadata(400.0, (d, _) => ((ProtocolCarousel)d).Render()));

    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private IReadOnlyList<string> _protocols = Array.Empty<string>();
    private string? _selected;

    public ProtocolCarousel()
    {
        Content = new ScrollViewer
        {
            Content = _row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    public double Scale
    {
        get => (double)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    /// <summary>Drives responsive chip sizing, like LocationCarousel.</summary>
    public double ScreenWidthDp
    {
        get => (double)GetValue(ScreenWidthDpProperty);
        set => SetValue(ScreenWidthDpProperty, value);
    }

    /// <summary>Raised when the user picks a protocol.</summary>
    public event Action<string?>? SelectionChanged;

    /// <summary>Shows the protocols with <paramref name="selected"/> highlighted; a selected
    /// protocol the list lacks highlights nothing.</summary>
    public void SetProtocols(IReadOnlyList<string> protocols, string? selected)
    {
        if (selected == _selected && protocols.SequenceEqual(_protocols)) return;
        _protocols = protocols.ToList();
        _selected = selected;
        Render();
    }

    private static string Label(string protocol) =>
        protocol == "apexcore" ? "ASTROCORE" : protocol.ToUpperInvariant();

    private void Render()
    {
        double scale = Scale <= 0 ? 1.0 : Scale;
        double font = ScreenWidthDp < 600 ? 13 : 15;
        _row.Spacing = 8 * scale;
        _row.Children.Clear();
        foreach (var protocol in _protocols)
        {
            var active = protocol == _selected;
            var chip = new Border
            {
                CornerRadius = new CornerRadius(10 * scale),
                Background = new SolidColorBrush(active ? Microsoft.UI.Colors.White : Windows.UI.Color.FromArgb(0x34, 0x00, 0x00, 0x00)),
                Padding = new Thickness(12 * scale, 6 * scale, 12 * scale, 6 * scale),
                Child = new TextBlock
                {
                    Text = Label(protocol),
                    FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker"),
                    FontSize = font * scale,
                    Foreground = new SolidColorBrush(active
                        ? Windows.UI.Color.FromArgb(0xFF, 0x11, 0x18, 0x27)
                        : Windows.UI.Color.FromArgb(0xFF, 0xAA, 0xAA, 0xAA)),
                },
            };
            chip.Tapped += (_, _) =>
            {
                if (protocol == _selected) return;
                _selected = protocol;
                Render();
                SelectionChanged?.Invoke(protocol);
            };
            _row.Children.Add(chip);
        }
    }
}
