/*
 * Lists the user's notifications in a section card. It shows a spinner while LoadAsync fetches
 * them from ServiceLocator.NotificationsRepository, which starts from the constructor. Each load
 * replaces the card's rows with the notifications, an empty message or an error message. Only
 * unread rows get a tap handler, which marks the notification read on the server and then reloads
 * the whole list.
 */
using System;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace DaldeVia.App.Views;
// "Notifications" route: a single SectionCard listing notifications, unread
// ones marked by an accent dot. Tapping an unread row marks it read and reloads.
public sealed class NotificationsScreen : UserControl
{
    /// <summary>
    /// Font shared by every instance, so rows do not each create a new FontFamily.
    /// </summary>
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
    private readonly double _scale;
    private readonly StackPanel _rows = new();

    public NotificationsScreen(double scale)
    {
        _scale = scale <= 0 ? 1.0 : scale;
        Content = Panels.SectionCard("Notifications", _scale, _rows);
        SetLoading();
        // Discarded on purpose; LoadAsync catches exceptions from the fetch and rendering itself,
        // so the constructor returns while the spinner is showing.
        _ = LoadAsync();
    }

    private void SetLoading()
    {
        _rows.Children.Clear();
        _rows.Children.Add(new ApexSpinner
        {
            Diameter = ApexSpinner.Panel,
            RingColor = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 20),
        });
    }

    private async Task LoadAsync()
    {
        try
        {
            var list = await ServiceLocator.NotificationsRepository.FetchAsync();
            // Rows are cleared only after the fetch completes, so the spinner stays visible for
            // the whole wait.
            _rows.Children.Clear();
            if (list.Count == 0)
            {
                _rows.Children.Add(Faded("No notifications.", 13, 0.50));
                return;
            }
            foreach (var n in list)
            {
                _rows.Children.Add(Row(n));
            }
        }
        catch
        {
            // Any exception, whether from the fetch or from building a row, replaces the content,
            // including any rows already added, with this single message.
            _rows.Children.Clear();
            _rows.Children.Add(Faded("Could not load your notifications.", 13, 0.60));
        }
    }

    private UIElement Row(Core.Data.Model.AppNotification n)
    {
        // Read rows keep a transparent dot, so their text lines up with that of unread rows.
        var dot = new Ellipse
        {
            Width = 8 * _scale,
            Height = 8 * _scale,
            Margin = new Thickness(0, 5, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Fill = new SolidColorBrush(n.IsRead ? Microsoft.UI.Colors.Transparent : Color.FromArgb(0xFF, 0x18, 0xAE, 0x4F)),
        };
        var stack = new StackPanel();
        stack.Children.Add(White(n.Title ?? "Notification", 14, 1.0));
        string? body = n.Body;
        // Null and empty bodies add no line, so the card does not show a blank gap.
        if (body is { Length: > 0 })
        {
            stack.Children.Add(White(body, 12, 0.6));
        }
        // ShortDate can return null; in that case the row has no date line.
        string? date = Panels.ShortDate(n.CreatedAt);
        if (date is not null)
        {
            stack.Children.Add(White(date, 11, 0.4));
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 * _scale };
        row.Children.Add(dot);
        row.Children.Add(stack);
        var border = Panels.DeviceRow(_scale, row);
        if (!n.IsRead)
        {
            border.Tapped += async (_, _) =>
            {
                try
                {
                    await ServiceLocator.NotificationsRepository.MarkReadAsync(n.Id);
                    // The reload rebuilds every row without showing the spinner first, so the
                    // tapped row's dot disappears only once the new list arrives.
                    await LoadAsync();
                }
                catch
                {
                    // leave the row as-is on failure
                }
            };
        }
        return border;
    }

    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), 0xFF, 0xFF, 0xFF)),
    };

    /// <summary>
    /// Same output as White; only the name differs at the call sites.
    /// </summary>
    private TextBlock Faded(string text, double size, double alpha) => White(text, size, alpha);
}
