/*
 * Draws a row of tappable pills, one per PillToggleItem, inside a translucent rounded track. The
 * caller hands in items through SetItems, and each pill's tap calls that item's OnClick. The
 * control does not track selection itself. To move the highlight, the caller passes a new item
 * list with updated IsActive flags, and Render then rebuilds every pill from it. A Scale change
 * also triggers Render, so all sizes follow the current scale.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaldeVia.App.Views;
// Equal pills laid out in a rounded track; the active pill is filled white.
// Scale is a dependency property and re-renders the row when it changes.
public sealed record PillToggleItem(string Label, bool IsActive, Action OnClick);

public sealed class PillToggleRow : UserControl
{
    /// <summary>
    /// Defaults to 1.0; the change callback calls Render, so setting Scale before SetItems draws an
    /// empty track.
    /// </summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
        nameof(Scale), typeof(double), typeof(PillToggleRow),
        new PropertyMetadata(1.0, (d, _) => ((PillToggleRow)d).Render()));

    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Empty default, so a Render triggered by Scale before SetItems adds no pills.
    /// </summary>
    private IReadOnlyList<PillToggleItem> _items = Array.Empty<PillToggleItem>();

    public PillToggleRow()
    {
        // Unscaled starting values; Render overwrites them with scaled ones on its first run.
        _row.Padding = new Thickness(6);
        _row.Spacing = 8;
        _row.CornerRadius = new CornerRadius(14);
        _row.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x34, 0x00, 0x00, 0x00));
        Content = _row;
    }

    public double Scale
    {
        get => (double)GetValue(ScaleProperty);
        set => SetValue(ScaleProperty, value);
    }

    public void SetItems(IReadOnlyList<PillToggleItem> items)
    {
        // Keeps a reference to the caller's list, so later changes to it appear only on the next
        // Render.
        _items = items;
        Render();
    }

    private void Render()
    {
        // Zero or negative scale renders at 1.0, for example padding 6 and corner radius 14.
        double scale = Scale <= 0 ? 1.0 : Scale;
        _row.Padding = new Thickness(6 * scale);
        _row.Spacing = 8 * scale;
        _row.CornerRadius = new CornerRadius(14 * scale);
        _row.Children.Clear();
        foreach (var item in _items)
        {
            var pill = new Border
            {
                CornerRadius = new CornerRadius(10 * scale),
                Background = new SolidColorBrush(item.IsActive ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Transparent),
                Padding = new Thickness(12 * scale, 8 * scale, 12 * scale, 8 * scale),
            };
            var text = new TextBlock
            {
                Text = item.Label,
                FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker"),
                FontSize = 15 * scale,
                Foreground = new SolidColorBrush(item.IsActive
                    ? Windows.UI.Color.FromArgb(0xFF, 0x11, 0x18, 0x27)
                    : Windows.UI.Color.FromArgb(0xFF, 0xAA, 0xAA, 0xAA)),
            };
            pill.Child = text;
            // foreach gives each iteration a fresh item variable, so every pill calls its own
            // item's OnClick.
            pill.Tapped += (_, _) => item.OnClick();
            _row.Children.Add(pill);
        }
    }
}
