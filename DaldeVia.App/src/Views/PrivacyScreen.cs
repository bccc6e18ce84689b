using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DaldeVia.App.Views;

// "Privacy" route: the privacy summary as plain text, one SectionCard per topic.
public sealed class PrivacyScreen : UserControl
{
    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    private static readonly (string Title, string Body)[] Sections =
    {
        ("What we keep",
         "Your account's email address, the devices signed in to it (name, Windows version and an install id), " +
         "and a record of each VPN session: server, protocol, start and end time, bytes sent and received, and why it ended."),
        ("What we never keep",
         "The sites you visit, the DNS names you look up or the content of your traffic."),
        ("Diagnostics",
         "When Send diagnostics is on in Settings, connection errors are reported with your device details so they can be fixed. " +
         "Turn it off at any time; nothing is reported without it."),
        ("Your choices",
         "Sign other devices out under Devices, and delete your account and its data under Account."),
    };

    public PrivacyScreen(double scale)
    {
        scale = scale <= 0 ? 1.0 : scale;
        var stack = new StackPanel();
        foreach (var (title, body) in Sections)
        {
            stack.Children.Add(Panels.SectionCard(title, scale, new TextBlock
            {
                Text = body,
                FontFamily = Blinker,
                FontSize = 13 * scale,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromArgb(0xB2, 0xFF, 0xFF, 0xFF)),
            }));
        }
        Content = stack;
    }
}
