/*
 * Intro page code-behind: keeps the RootViewModel passed during navigation, scales the card with
 * window width, and finishes the intro on Continue.
 */
using DaldeVia.Core.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace DaldeVia.App.Views;

public sealed partial class IntroPage : Page
{
    private RootViewModel? _root;

    public IntroPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The as-cast yields null for any other parameter type, and Continue then does nothing.
        _root = e.Parameter as RootViewModel;
    }

    private void OnSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        var scale = AppLayout.ScaleFor(e.NewSize.Width);
        CardScale.ScaleX = scale;
        CardScale.ScaleY = scale;
    }

    private void OnContinueTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        _root?.FinishIntroAsync();
    }
}
