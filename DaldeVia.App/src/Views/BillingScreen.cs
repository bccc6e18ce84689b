/*
 * Shows payment history inside a section card. The constructor first puts a spinner into the row
 * panel and then starts LoadAsync without awaiting it. LoadAsync clears the panel and fills it
 * with one row per payment, an empty-state line, or an error line if anything throws. Each row is
 * built by PaymentRow and wrapped by Panels.DeviceRow, and all font sizes are multiplied by the
 * scale.
 */
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DaldeVia.App.Views;

// Read-only payment history: fetches on construct, shows a spinner meanwhile.
public sealed class BillingScreen : UserControl
{
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
    private readonly double _scale;
    private readonly StackPanel _rows = new();

    public BillingScreen(double scale)
    {
        // A non-positive scale falls back to 1, so text sizes are never zero or negative.
        _scale = scale <= 0 ? 1 : scale;
        Content = Panels.SectionCard("Payment History", _scale, _rows);
        SetLoading();
        // The task is discarded, so LoadAsync catches every exception itself.
        _ = LoadAsync();
    }

    private void SetLoading()
    {
        _rows.Children.Clear();
        _rows.Children.Add(new ApexSpinner
        {
            Diameter = ApexSpinner.Panel,
            RingColor = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 20),
        });
    }

    private async Task LoadAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, so _rows can be changed
            // after the await.
            var payments = await ServiceLocator.BillingRepository.FetchPaymentsAsync().ConfigureAwait(true);
            _rows.Children.Clear();
            if (payments.Count == 0)
            {
                _rows.Children.Add(Faded("No payments yet.", 13, 0.5));
                return;
            }
            foreach (var payment in payments)
                _rows.Children.Add(PaymentRow(payment));
        }
        catch
        {
            _rows.Children.Clear();
            _rows.Children.Add(Faded("Could not load your payment history.", 13, 0.6));
        }
    }

    private UIElement PaymentRow(PaymentRecord payment)
    {
        var column = new StackPanel();
        // The title prefers PlanName, then Kind with its first letter capitalized ("renewal"
        // becomes "Renewal"), then "Payment" when Kind is null or empty.
        string title = payment.PlanName ?? (payment.Kind is { Length: > 0 } k
            ? char.ToUpperInvariant(k[0]) + k[1..] : "Payment");
        column.Children.Add(White(title, 14, 1));

        var details = new List<string> { payment.AmountDisplay };
        if (payment.Method is { Length: > 0 } m)
            details.Add(char.ToUpperInvariant(m[0]) + m[1..]);
        // PaidAt is used before CreatedAt, and the date is left out when ShortDate returns null. A
        // line might read "amount • Card • date".
        if (Panels.ShortDate(payment.PaidAt ?? payment.CreatedAt) is { } date)
            details.Add(date);
        column.Children.Add(White(string.Join(" • ", details), 12, 0.5));

        var statusText = new TextBlock
        {
            Text = payment.Status is { Length: > 0 } s
                ? char.ToUpperInvariant(s[0]) + s[1..] : payment.Status,
            FontFamily = Blinker,
            FontSize = 12 * _scale,
            Foreground = new SolidColorBrush(StatusColor(payment.Status)),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(column, 0);
        Grid.SetColumn(statusText, 1);
        grid.Children.Add(column);
        grid.Children.Add(statusText);

        return Panels.DeviceRow(_scale, grid);
    }

    /// <summary>
    /// Status is matched case-insensitively. An unrecognised status is drawn in 60%-opacity white
    /// (alpha 0x99).
    /// </summary>
    private static Windows.UI.Color StatusColor(string status) => status.ToLowerInvariant() switch
    {
        "paid" or "completed" or "succeeded" => Windows.UI.Color.FromArgb(255, 24, 174, 79),
        "pending" or "waiting" => Windows.UI.Color.FromArgb(255, 0xEF, 0x9F, 0x27),
        "cancelled" or "expired" or "failed" => Windows.UI.Color.FromArgb(255, 226, 75, 74),
        _ => Windows.UI.Color.FromArgb(0x99, 255, 255, 255),
    };

    /// <summary>
    /// Alpha is a 0-1 fraction truncated to a byte, so 0.5 becomes 127.
    /// </summary>
    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(alpha * 255), 255, 255, 255)),
    };

    /// <summary>
    /// Faded builds exactly the same text as White.
    /// </summary>
    private TextBlock Faded(string text, double size, double alpha) => White(text, size, alpha);
}
