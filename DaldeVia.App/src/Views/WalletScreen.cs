/*
 * Shows a wallet balance and its transactions in two section cards, loading the data
 * asynchronously after construction. The balance card shows a spinner until LoadAsync finishes.
 * Then ShowBalance and ShowTransactions clear and refill their hosts from the repository result.
 * If loading throws, the balance shows zero and the transaction card shows an error message. Every
 * font size and spacing is multiplied by the scale, which falls back to 1.0 when not positive.
 */
using System;
using System.Threading.Tasks;
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaldeVia.App.Views;

public sealed class WalletScreen : UserControl
{
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
    private readonly double _scale;
    private readonly StackPanel _balanceHost = new StackPanel();
    private readonly StackPanel _txHost = new StackPanel();

    public WalletScreen(double scale)
    {
        _scale = scale <= 0 ? 1.0 : scale;

        var stack = new StackPanel { Spacing = 10 * _scale };
        stack.Children.Add(Panels.SectionCard("Balance", _scale, _balanceHost));
        stack.Children.Add(Panels.SectionCard("Transactions", _scale, _txHost));
        Content = stack;

        _balanceHost.Children.Add(Spinner());
        // The task is discarded because LoadAsync catches every exception itself; the constructor
        // returns before any data arrives.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await ServiceLocator.WalletRepository.FetchAsync();
            // A null balance is displayed as $0.00.
            ShowBalance(data.Balance ?? 0);
            ShowTransactions(data.Transactions, null);
        }
        catch
        {
            // Any failure, including from the repository call, lands here and renders the empty
            // state with an error instead of leaving the spinner up.
            ShowBalance(0);
            ShowTransactions(new System.Collections.Generic.List<WalletTransaction>(), "Could not load your wallet.");
        }
    }

    private void ShowBalance(double balance)
    {
        // Clearing first removes the loading spinner.
        _balanceHost.Children.Clear();
        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The balance is formatted with two decimals using the current culture, e.g. 12.5 becomes
        // "$12.50".
        inner.Children.Add(new TextBlock
        {
            Text = "$" + balance.ToString("0.00"),
            FontFamily = Blinker,
            FontSize = 28 * _scale,
            Foreground = new SolidColorBrush(Colors.White),
            Margin = new Thickness(0, 8, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        inner.Children.Add(White("Wallet credit is applied automatically to your next purchase.", 12, 0.5));
        _balanceHost.Children.Add(inner);
    }

    private void ShowTransactions(System.Collections.Generic.IReadOnlyList<WalletTransaction> transactions, string? error)
    {
        _txHost.Children.Clear();
        // An error message replaces the list entirely, even if transactions were passed.
        if (error != null)
        {
            _txHost.Children.Add(White(error, 13, 0.6));
            return;
        }
        if (transactions.Count == 0)
        {
            _txHost.Children.Add(White("No transactions yet.", 13, 0.5));
            return;
        }
        foreach (var tx in transactions)
            _txHost.Children.Add(TransactionRow(tx));
    }

    private UIElement TransactionRow(WalletTransaction tx)
    {
        var amount = tx.Amount ?? 0;
        var description = new StackPanel();
        // Only a null Description falls back to Kind with its first letter upper-cased, e.g.
        // "refund" becomes "Refund"; a null or empty Kind gives "Transaction".
        var label =  tx.Description
            ?? (tx.Kind is { Length: > 0 } k ? char.ToUpperInvariant(k[0]) + k[1..] : "Transaction");
        description.Children.Add(White(label, 14, 1.0));
        var date = Panels.ShortDate(tx.CreatedAt);
        // The date line is omitted when ShortDate yields null.
        if (date != null) description.Children.Add(White(date, 12, 0.5));

        // Zero counts as a credit: 0 shows green "+$0.00", while -3.5 shows red "-$3.50" via the
        // absolute value.
        var amountText = new TextBlock
        {
            Text = (amount >= 0 ? "+$" : "-$") + Math.Abs(amount).ToString("0.00"),
            FontFamily = Blinker,
            FontSize = 14 * _scale,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(amount >= 0
                ? Windows.UI.Color.FromArgb(0xFF, 0x18, 0xAE, 0x4F)
                : Windows.UI.Color.FromArgb(0xFF, 0xE2, 0x4B, 0x4A)),
        };

        var grid = new Grid();
        // The description column takes the remaining width so the auto-sized amount stays
        // right-aligned.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(description, 0);
        Grid.SetColumn(amountText, 1);
        grid.Children.Add(description);
        grid.Children.Add(amountText);

        return Panels.DeviceRow(_scale, grid);
    }

    /// <summary>
    /// The margin is applied above and below only, 12 pixels by default.
    /// </summary>
    private ApexSpinner Spinner(double margin = 12) => new ApexSpinner
    {
        Diameter = ApexSpinner.Panel,
        RingColor = new SolidColorBrush(Colors.White),
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, margin, 0, margin),
    };

    /// <summary>
    /// Alpha in 0 to 1 becomes the colour's alpha byte; 0.5 gives 127 because the cast truncates
    /// 127.5.
    /// </summary>
    private TextBlock White(string text, double size, double alpha) => new TextBlock
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(alpha * 255), 255, 255, 255)),
    };
}
