/*
 * Shows the buffered app log as a list of lines that is rebuilt from scratch on every change.
 * Lines are drawn newest first, capped at 300, in a monospace font and coloured by a severity
 * marker. The control subscribes to ApexLog.EntriesChanged only while it is in the visual tree.
 * Notifications that arrive off the UI thread are passed through the DispatcherQueue before Render
 * touches any XAML element.
 */
using System.Collections.Generic;
using DaldeVia.Core.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;

namespace DaldeVia.App.Views;
// "Logs" route: a count caption, Copy + Clear actions, then the buffered log
// lines in a monospace panel. The buffer is ApexLog; this screen renders its
// snapshot + EntriesChanged, and Copy/Clear map to ApexLog.AsText / ApexLog.Clear.
public sealed class LogsScreen : UserControl
{
    /// <summary>
    /// Cap on rendered rows; with 450 buffered entries the caption reads "450 lines (newest 300
    /// shown)" and only the last 300 entries of the list get a row.
    /// </summary>
    private const int MaxVisibleLines = 300;
    private readonly double _scale;
    private readonly TextBlock _count = new();
    private readonly StackPanel _linesHost = new();

    public LogsScreen(double scale)
    {
        // A zero or negative scale falls back to 1.0, so every size multiplied by _scale stays
        // positive; for example, -2 gives the unscaled 12pt caption.
        _scale = scale <= 0 ? 1.0 : scale;

        _count.FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
        _count.FontSize = 12 * _scale;
        _count.Foreground = new SolidColorBrush(Color.FromArgb(0x72, 0xFF, 0xFF, 0xFF));
        _count.VerticalAlignment = VerticalAlignment.Center;

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 * _scale, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(_count);
        // Copy: copies the combined log buffer to the clipboard.
        actions.Children.Add(ActionRow("\uE8C8", "Copy", 0x18AE4F, 0.85, () =>
        {
            // Whitespace-only or empty text returns early, so the clipboard keeps whatever it held
            // before instead of being overwritten with nothing.
            string ApexLogText = ApexLog.AsText();
            if (string.IsNullOrWhiteSpace(ApexLogText))
            {
                return;
            }
            var package = new DataPackage();
            package.SetText(ApexLogText);
            Clipboard.SetContent(package);
        }));
        // Clear: empties the log buffer.
        actions.Children.Add(ActionRow("\uE74D", "Clear", 0xFFFFFF, 0.45, () => ApexLog.Clear()));

        var header = new StackPanel { Spacing = 10 * _scale };
        header.Children.Add(actions);
        header.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(10 * _scale),
            Padding = new Thickness(10 * _scale),
            Child = _linesHost,
        });

        _linesHost.Spacing = 2 * _scale;
        Content = header;

        // Subscribing in Loaded and unsubscribing in Unloaded keeps the static event from holding
        // this control after it leaves the tree, and subscribes it again if it is loaded a second
        // time.
        Loaded += (_, _) =>
        {
            ApexLog.EntriesChanged += OnEntriesChanged;
            // Refresh the snapshot, then paint.
            ApexLog.RefreshSnapshot();
            Render(ApexLog.Snapshot());
        };
        Unloaded += (_, _) => ApexLog.EntriesChanged -= OnEntriesChanged;
    }

    private void OnEntriesChanged(IReadOnlyList<string> entries)
    {
        // On the UI thread the render runs at once; otherwise it is queued to the UI thread,
        // because XAML elements may only be touched there. The bool from TryEnqueue is not
        // checked, so an update that fails to queue is dropped.
        if (DispatcherQueue.HasThreadAccess)
        {
            Render(entries);
            return;
        }
        DispatcherQueue.TryEnqueue(() => Render(entries));
    }

    private void Render(IReadOnlyList<string> entries)
    {
        _count.Text = entries.Count > MaxVisibleLines
            ? $"{entries.Count} lines (newest {MaxVisibleLines} shown)"
            : $"{entries.Count} lines";
        // Every call discards all existing rows, so the cost grows with the number of visible
        // lines, at most 300.
        _linesHost.Children.Clear();
        if (entries.Count == 0)
        {
            _linesHost.Children.Add(new TextBlock
            {
                Text = "No log lines yet. Connect or disconnect to generate some.",
                FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker"),
                FontSize = 13 * _scale,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            });
            return;
        }

        // With 5 entries, the limit is 5 and i = 0..4 reads entries[4] down to entries[0], so the
        // last item in the list appears at the top.
        int limit = System.Math.Min(MaxVisibleLines, entries.Count);
        for (int i = 0; i < limit; i++)
        {
            string line = entries[entries.Count - 1 - i];
            // Each line sits in its own horizontal-only ScrollViewer, so a long line scrolls
            // sideways instead of wrapping and every row stays one text line tall.
            _linesHost.Children.Add(new ScrollViewer
            {
                HorizontalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new TextBlock
                {
                    Text = line,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 10 * _scale,
                    TextWrapping = TextWrapping.NoWrap,
                    Foreground = new SolidColorBrush(LineColor(line)),
                },
            });
        }
    }

    // Red for errors, amber for warnings, dim white otherwise.
    private static Color LineColor(string line)
    {
        // " E/" is tested first, so a line containing both markers is red. The leading space means
        // a marker at the very start of the line is not matched.
        if (line.Contains(" E/"))
        {
            return Color.FromArgb(0xFF, 0xE2, 0x4B, 0x4A);
        }
        if (line.Contains(" W/"))
        {
            return Color.FromArgb(0xFF, 0xE2, 0xA6, 0x4B);
        }
        return Color.FromArgb(0xB2, 0xFF, 0xFF, 0xFF);
    }

    private UIElement ActionRow(string glyph, string label, uint rgb, double alpha, System.Action onClick)
    {
        // Splits 0xRRGGBB into bytes and turns the 0–1 alpha into a byte by truncation; for
        // example, 0x18AE4F at 0.85 gives A=216 (216.75 truncated), R=0x18, G=0xAE, B=0x4F.
        var color = Color.FromArgb((byte)(alpha * 255), (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16 * _scale,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var text = new TextBlock
        {
            Text = label,
            FontFamily = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker"),
            FontSize = 13 * _scale,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 * _scale, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(icon);
        row.Children.Add(text);
        // The panel has no background, so taps register only on the icon and label, not in the gap
        // between them.
        row.Tapped += (_, _) => onClick();
        return row;
    }
}
