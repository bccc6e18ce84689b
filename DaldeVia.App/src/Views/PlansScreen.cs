/*
 * A WinUI control that fetches subscription plans, groups them into named families by billing
 * length, and lets the user pick a family and a billing period before opening checkout. The
 * constructor shows a spinner and starts LoadAsync, which fetches the plans, preselects the first
 * family and calls Render. Render clears the root panel and rebuilds everything from _allPlans
 * plus the mutable selection state (_selectedFamilyName, _period, _purchaseMessage). Every tap
 * handler changes that state and calls Render again instead of updating individual controls. The
 * text helpers multiply font sizes by the constructor's scale factor.
 */
#pragma warning disable CS8618

namespace DaldeVia.App.Views;

using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using Windows.UI;

public sealed class PlansScreen : UserControl
{
    /// <summary>
    /// Holds at most one plan for each billing period under a shared family name. Single holds a
    /// plan whose duration fits none of the period ranges.
    /// </summary>
    private sealed record PlanFamily(
        string Name,
        PlanRecord? Monthly = null,
        PlanRecord? SixMonth = null,
        PlanRecord? Yearly = null,
        PlanRecord? Single = null)
    {
        /// <summary>
        /// Takes the first non-null slot in the order Single, Monthly, SixMonth, Yearly; prices are
        /// not compared.
        /// </summary>
        public PlanRecord? Cheapest => Single ?? Monthly ?? SixMonth ?? Yearly;
        public PlanRecord? Variant(Period p)
        {
            // A family with a Single plan returns that plan for every period.
            if (Single != null) return Single;
            // If the requested slot is empty, falls back to Cheapest. For example, asking for
            // Yearly when only Monthly exists returns the Monthly plan.
            return p switch
            {
                Period.Monthly => Monthly,
                Period.SixMonth => SixMonth,
                _ => Yearly,
            } ?? Cheapest;
        }
        /// <summary>
        /// Compares the period's price with the Monthly price times the period's months. For
        /// example, Monthly 10 and Yearly 96 give 1 - 96/120 = 0.2, so 20. The Monthly period
        /// always yields 0, and a dearer variant is clamped to 0.
        /// </summary>
        public int SavePercent(Period p)
        {
            // Without a monthly baseline there is nothing to compare against.
            if (Monthly == null) return 0;
            var variant = p switch
            {
                Period.Monthly => Monthly,
                Period.SixMonth => SixMonth,
                _ => Yearly,
            };
            if (variant == null) return 0;
            var months = p switch
            {
                Period.SixMonth => 6.0,
                Period.Yearly => 12.0,
                _ => 1.0,
            };
            double monthlyEquiv = PriceValue(Monthly) * months;
            // Guards against dividing by zero when the monthly price is zero or missing.
            if (monthlyEquiv <= 0) return 0;
            return Math.Max(0, (int)Math.Round((1 - PriceValue(variant) / monthlyEquiv) * 100));
        }
    }

    private enum Period { Monthly, SixMonth, Yearly }

    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
    private readonly double _scale;
    private readonly bool _freeTierBlocked;
    private readonly bool _introTrialExpired;
    /// <summary>
    /// The only container. Every view state (loading, message, full render) clears and refills its
    /// children.
    /// </summary>
    private readonly StackPanel _root = new() { Spacing = 20 };

    private List<PlanRecord> _allPlans = new();
    private string? _selectedFamilyName;
    /// <summary>
    /// Defaults to Yearly. Families without a yearly plan resolve through Variant's fallback.
    /// </summary>
    private Period _period = Period.Yearly;
    /// <summary>
    /// Persists across renders until the next payment tap replaces or clears it.
    /// </summary>
    private string? _purchaseMessage;

    public PlansScreen(double scale, bool freeTierBlocked, bool introTrialExpired)
    {
        // A non-positive scale is coerced to 1 so scaled font sizes stay positive.
        _scale = scale <= 0 ? 1 : scale;
        _freeTierBlocked = freeTierBlocked;
        _introTrialExpired = introTrialExpired;
        Content = _root;
        ShowLoading();
        // Not awaited. The constructor returns with the spinner visible, and LoadAsync catches its
        // own exceptions.
        LoadAsync();
    }

    /// <summary>
    /// A missing price counts as 0, so such a plan is treated as free.
    /// </summary>
    private static double PriceValue(PlanRecord p) => p.Price ?? 0;
    private static bool IsFree(PlanRecord p) => PriceValue(p) == 0;
    private static string PriceDisplay(PlanRecord p)
    {
        var v = PriceValue(p);
        var c = p.Currency ?? "USD";
        // Whole amounts drop decimals: 12 gives "12" and 12.5 gives "12.50".
        var n = v % 1 == 0 ? $"{v:0}" : $"{v:0.00}";
        // USD gets a "$" prefix and other currencies get a code suffix such as "9.99 EUR". A
        // missing currency is treated as USD.
        return string.Equals(c, "USD", StringComparison.OrdinalIgnoreCase) ? $"${n}" : $"{n} {c}";
    }

    private async Task LoadAsync()
    {
        try
        {
            _allPlans = await ServiceLocator.PlansRepository.FetchAsync();
            var families = BuildFamilies(_allPlans);
            // Preselects the first family in fetch order. With no plans this is null and Render
            // shows the empty message.
            _selectedFamilyName = families.FirstOrDefault()?.Name;
            Render();
        }
        catch
        {
            // Reached by any exception from the fetch, the grouping or Render, and replaces
            // whatever was shown.
            ShowMessage("Could not load plans. Please try again.");
        }
    }

    /// <summary>
    /// Groups plans by exact Name and sorts each into a slot by DurationDays: 300–400 is Yearly,
    /// 150–210 is SixMonth, 25–35 is Monthly, and anything else is Single. For example, 365 goes to
    /// Yearly and 7 goes to Single. A later plan landing in an already filled slot overwrites the
    /// earlier one.
    /// </summary>
    private static List<PlanFamily> BuildFamilies(List<PlanRecord> plans)
    {
        var byName = new Dictionary<string, PlanFamily>();
        var order = new List<string>();
        foreach (var p in plans)
        {
            if (!byName.TryGetValue(p.Name, out var f))
            {
                f = new PlanFamily(p.Name);
                order.Add(p.Name);
            }
            // The record is immutable, so each `with` builds a new copy that must be written back
            // into the dictionary.
            byName[p.Name] = p.DurationDays switch
            {
                >= 300 and <= 400 => f with { Yearly = p },
                >= 150 and <= 210 => f with { SixMonth = p },
                >= 25 and <= 35 => f with { Monthly = p },
                _ => f with { Single = p },
            };
        }
        // The separate order list keeps families in first-seen fetch order rather than relying on
        // dictionary enumeration.
        return order.Select(n => byName[n]).ToList();
    }

    private void ShowLoading()
    {
        _root.Children.Clear();
        _root.Children.Add(new ApexSpinner
        {
            Diameter = ApexSpinner.Panel,
            RingColor = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 40, 0, 0),
        });
    }

    private void ShowMessage(string text)
    {
        _root.Children.Clear();
        _root.Children.Add(Faded(text, 13, 0.6));
    }

    /// <summary>
    /// Rebuilds the whole view. Families are regrouped on every call from the cached _allPlans.
    /// </summary>
    private void Render()
    {
        _root.Children.Clear();
        var families = BuildFamilies(_allPlans);
        if (families.Count == 0) { ShowMessage("No plans are available right now."); return; }

        // The largest saving across all families, shown in the toggle label.
        int MaxSave(Period p) => families.Count == 0 ? 0 : families.Max(f => f.SavePercent(p));
        // The 6-month and yearly options are offered only when at least one family has such a
        // plan. Monthly is always offered.
        var hasSix = families.Any(f => f.SixMonth != null);
        var hasYear = families.Any(f => f.Yearly != null);

        // The expired-trial banner takes precedence, so at most one banner shows.
        if (_introTrialExpired) _root.Children.Add(Banner("Your free trial has ended", "Choose a plan below to keep connecting."));
        else if (_freeTierBlocked) _root.Children.Add(Banner("Choose a plan to connect", "A subscription is required to connect from here."));

        var toggle = new PillToggleRow { Scale = _scale, HorizontalAlignment = HorizontalAlignment.Left };
        var items = new List<PillToggleItem> { new("Monthly", _period == Period.Monthly, () => { _period = Period.Monthly; Render(); }) };
        // Produces a label such as "6 Months (17%)". The percentage is omitted when the best
        // saving is 0.
        if (hasSix) { var save = MaxSave(Period.SixMonth); items.Add(new("6 Months" + (save > 0 ? $" ({save}%)" : ""), _period == Period.SixMonth, () => { _period = Period.SixMonth; Render(); })); }
        if (hasYear) { var save = MaxSave(Period.Yearly); items.Add(new("Yearly" + (save > 0 ? $" ({save}%)" : ""), _period == Period.Yearly, () => { _period = Period.Yearly; Render(); })); }
        toggle.SetItems(items);
        _root.Children.Add(toggle);

        var cards = new StackPanel { Spacing = 12 };
        // The family at index 1 gets the "Most popular" pill whatever its plans are.
        for (var i = 0; i < families.Count; i++) cards.Children.Add(FamilyCard(families[i], i == 1));
        _root.Children.Add(cards);

        // If the stored name no longer matches a family, no payment panel is shown.
        var selected = families.FirstOrDefault(f => f.Name == _selectedFamilyName);
        var variant = selected?.Variant(_period);
        if (selected != null && variant != null) _root.Children.Add(PaymentPanel(selected, variant));
    }

    private Border Banner(string title, string subtitle)
    {
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(White(title, 17, 1));
        content.Children.Add(White(subtitle, 13, 0.78));
        // A white background at alpha 17 gives a faint translucent tint.
        return new Border { Background = new SolidColorBrush(Color.FromArgb((byte)17, (byte)255, (byte)255, (byte)255)), CornerRadius = new CornerRadius(18), Padding = new Thickness(16), Child = content };
    }

    private UIElement FamilyCard(PlanFamily family, bool isFeatured)
    {
        var variant = family.Variant(_period);
        // Returns an empty Grid so no visible card is added.
        if (variant == null) return new Grid();
        var isFree = IsFree(variant);
        // Converts to a per-month figure, for example a yearly 96 shows as 8 per month.
        var price = _period switch { Period.SixMonth => PriceValue(variant) / 6.0, Period.Yearly => PriceValue(variant) / 12.0, _ => PriceValue(variant) };
        // Free plans get no billing line.
        var billingLabel = isFree ? null : _period switch { Period.Monthly => "Billed monthly", Period.SixMonth => "Billed every 6 months", _ => "Billed yearly" };
        var isSelected = family.Name == _selectedFamilyName;

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nameText = Hex(family.Name, 0xD1D3D6, 17);
        Grid.SetColumn(nameText, 0);
        header.Children.Add(nameText);
        if (isFeatured)
        {
            var pill = new Border { Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3, 8, 3), Child = Hex("Most popular", 0x006F71, 14) };
            Grid.SetColumn(pill, 1);
            header.Children.Add(pill);
        }

        var body = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var features = new StackPanel { Spacing = 4 };
        foreach (var f in AbbreviatedFeatures(family.Name, variant)) features.Children.Add(Hex("✓ " + f, 0xBBBBBB, 13));
        Grid.SetColumn(features, 0);
        body.Children.Add(features);

        var priceStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var priceLine = new StackPanel { Orientation = Orientation.Horizontal };
        // Always prefixes "$" without consulting Currency, for example 8 gives "$8" and 8.25 gives
        // "$8.25".
        var priceText = isFree ? "$0" : "$" + (price % 1 == 0 ? $"{price:0}" : $"{price:0.00}");
        priceLine.Children.Add(Hex(priceText, 0xD1D3D6, 20));
        priceLine.Children.Add(Hex("/mo", 0x888888, 14));
        priceStack.Children.Add(priceLine);
        if (billingLabel != null) priceStack.Children.Add(White(billingLabel, 11, 0.4));
        Grid.SetColumn(priceStack, 1);
        body.Children.Add(priceStack);

        var content = new StackPanel();
        content.Children.Add(header);
        content.Children.Add(body);
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(isSelected ? Colors.White : Color.FromArgb((byte)20, (byte)255, (byte)255, (byte)255)),
            BorderThickness = new Thickness(isSelected ? 3 : 1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(14),
            Child = content,
        };
        // Tapping a card selects its family and re-renders, which moves the highlight and the
        // payment panel to it.
        border.Tapped += (_, _) => { _selectedFamilyName = family.Name; Render(); };
        return border;
    }

    /// <summary>
    /// Shows the variant's full period price with its currency, a plan and period caption, and one
    /// action button.
    /// </summary>
    private UIElement PaymentPanel(PlanFamily selected, PlanRecord variant)
    {
        var content = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(White(PriceDisplay(variant), 24, 1));
        content.Children.Add(White($"{selected.Name} Plan • {PeriodLabel(_period)} subscription", 13, 0.6));
        var isFree = IsFree(variant);
        var panel = new Border { Background = new SolidColorBrush(Colors.White), CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Center, Width = 380 };
        panel.Padding = new Thickness(14);
        var label = new TextBlock { Text = isFree ? "Get Started Free" : "Continue to Payment", Foreground = new SolidColorBrush(Colors.Black), FontFamily = Blinker, FontSize = 16 * _scale, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Child = label;
        panel.Tapped += async (_, _) =>
        {
            // The free path never opens checkout. It only clears any earlier message and
            // re-renders.
            if (isFree) { _purchaseMessage = null; Render(); return; }
            try
            {
                // Interim text that the Render after the await replaces.
                label.Text = "Opening checkout…";
                // The checkout path carries the selected variant's Id as plan_id.
                await ServiceLocator.BillingRepository.OpenCheckoutAsync($"/checkout?plan_id={variant.Id}");
                _purchaseMessage = "Complete your purchase in the browser. Your plan activates here once it clears.";
            }
            catch { _purchaseMessage = "Could not start checkout. Please try again."; }
            // Runs after both success and failure, rebuilding the panel so the new message
            // appears.
            Render();
        };
        content.Children.Add(panel);
        if (_purchaseMessage != null) content.Children.Add(White(_purchaseMessage, 12, 0.7));
        return new Border { Background = new SolidColorBrush(Color.FromArgb((byte)10, (byte)255, (byte)255, (byte)255)), CornerRadius = new CornerRadius(24), Padding = new Thickness(18), Child = content };
    }

    /// <summary>
    /// Three fixed family names use hard-coded lists. Any other name derives its list from the
    /// plan's own fields.
    /// </summary>
    private static List<string> AbbreviatedFeatures(string familyName, PlanRecord plan) => familyName switch
    {
        "Free" => new List<string> { "1 device at a time", "Streaming servers not available" },
        "Basic" => new List<string> { "Up to 3 devices", "1200+ servers, 90+ countries", "Ad & malware blocker" },
        "Premium" => new List<string> { "Up to 10 devices", "Everything in Basic", "Dedicated IP option" },
        _ => BuildGeneric(plan),
    };

    private static List<string> BuildGeneric(PlanRecord plan)
    {
        // A bandwidth limit of zero or less is shown as unlimited.
        var items = new List<string> { plan.MaxDevicesUnlimited ? "Unlimited devices" : $"Up to {plan.MaxDevices} devices", plan.BandwidthLimitGb > 0 ? $"{plan.BandwidthLimitGb} GB / month" : "Unlimited bandwidth" };
        if (plan.DedicatedIpAllowed) items.Add("Dedicated IP option");
        return items;
    }

    private static string PeriodLabel(Period p) => p switch { Period.Monthly => "Monthly", Period.SixMonth => "6-Month", _ => "Yearly" };

    // Control factories with explicit Blinker typography and wrapping
    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), (byte)255, (byte)255, (byte)255)),
    };

    /// <summary>
    /// Only delegates to White with the same arguments.
    /// </summary>
    private TextBlock Faded(string text, double size, double alpha) => White(text, size, alpha);

    /// <summary>
    /// Unpacks a 0xRRGGBB value with shifts and byte truncation, for example 0x112233 gives R 0x11,
    /// G 0x22, B 0x33. The color is always fully opaque.
    /// </summary>
    private TextBlock Hex(string text, uint rgb, double size) => new()
    {
        Text = text,
        FontFamily = Blinker,
        FontSize = size * _scale,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)),
    };
}
