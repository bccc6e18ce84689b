/*
 * Builds the signed-in account screen in code as one vertical stack that holds the identity row,
 * Connect Account and Change Password toggles, account recovery, the referral card, Sign Out and
 * Delete. Render clears the stack and rebuilds every child from the profile and the three flags,
 * so each toggle flips its flag and calls Render again. Sign-out and a successful delete both end
 * in the onSignedOut callback given by the caller. The small factory methods OutlinedButton, White
 * and Hex create the styled elements, with every size multiplied by the scale.
 */
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Model;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace DaldeVia.App.Views;

/// <summary>
/// Signed-in account screen: avatar + name/email, Connect Account form,
/// referral link with Copy, Sign Out, and Delete (with confirmation).
/// </summary>
public sealed class AccountScreen : UserControl
{
    private static readonly FontFamily Blinker =
        new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    private readonly UserProfile? _profile;
    private readonly double _scale;
    private readonly Action _onSignedOut;
    private bool _showConnect;
    private bool _showChangePw;
    private bool _copiedReferral;
    private readonly StackPanel _root = new();

    public AccountScreen(UserProfile? profile, double scale, Action onSignedOut)
    {
        _profile = profile;
        // A scale of zero or below falls back to 1.0, so 0 or -2 both give the default sizes
        // instead of collapsed or negative ones.
        _scale = scale <= 0 ? 1.0 : scale;
        _onSignedOut = onSignedOut;
        Content = _root;
        // The constructor renders once, and later changes are drawn by calling Render again.
        Render();
    }

    private string ReferralUrl => $"https://referral.example/ref/{_profile?.ReferralCode}";
    /// <summary>
    /// Takes up to the first two characters of the full name in upper case, so "ada" becomes "AD"
    /// and "a" becomes "A". A null or empty name shows "?".
    /// </summary>
    private string Initials =>
        !string.IsNullOrEmpty(_profile?.FullName)
            ? _profile!.FullName!.Substring(0, Math.Min(2, _profile.FullName!.Length)).ToUpperInvariant()
            : "?";

    private void Render()
    {
        _root.Spacing = 14 * _scale;
        // Clearing first lets Render run many times without duplicating children. Each run also
        // creates new child controls, so a Connect form rebuilt by another toggle starts again at
        // its first step.
        _root.Children.Clear();

        // Avatar + identity
        var avatar = new Grid
        {
            Width = 44 * _scale, Height = 44 * _scale,
            CornerRadius = new CornerRadius(22 * _scale),
            Background = AvatarStyle.Color(_profile?.FullName),
            Children =
            {
                new TextBlock
                {
                    Text = Initials, Foreground = new SolidColorBrush(Colors.White),
                    FontFamily = Blinker, FontSize = 16 * _scale,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        var idText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        idText.Children.Add(White(_profile?.FullName ?? "—", 14, 1.0));
        idText.Children.Add(Hex(_profile?.Email ?? "—", 0xACACAC, 12));
        var idRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12 * _scale,
            VerticalAlignment = VerticalAlignment.Center
        };
        idRow.Children.Add(avatar);
        idRow.Children.Add(idText);
        _root.Children.Add(idRow);

        var connectBtn = OutlinedButton("Connect Account");
        // Tapping the button again while the form is open hides it, because the handler only
        // inverts the flag.
        connectBtn.Tapped += (_, _) => { _showConnect = !_showConnect; Render(); };
        _root.Children.Add(connectBtn);

        if (_showConnect)
            _root.Children.Add(new ConnectAccountForm(_scale, _profile?.Email, () =>
            {
                _showConnect = false;
                Render();
            }));

        var changePwBtn = OutlinedButton("Change Password");
        changePwBtn.Tapped += (_, _) => { _showChangePw = !_showChangePw; Render(); };
        _root.Children.Add(changePwBtn);
        if (_showChangePw)
            _root.Children.Add(new ChangePasswordForm(_scale));

        // Verify e-mail, set a password, change the e-mail address.
        if (_profile is not null)
            _root.Children.Add(new AccountRecoveryScreen(_profile, _scale));

        // Referral link
        _root.Children.Add(ReferralCard());

        var signOut = OutlinedButton("Sign Out");
        // Sign-out is left to the caller; this screen only reports it.
        signOut.Tapped += (_, _) => _onSignedOut();
        _root.Children.Add(signOut);

        _root.Children.Add(DeleteButton());
    }

    private UIElement ReferralCard()
    {
        var card = new StackPanel { Spacing = 4 };
        card.Children.Add(White("Referral Link", 15, 1.0));
        var linkText = new TextBlock
        {
            Text = _copiedReferral ? "Copied!" : ReferralUrl,
            Foreground = new SolidColorBrush(Colors.White),
            FontFamily = Blinker, FontSize = 14 * _scale,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        var linkRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6 * _scale,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new FontIcon { Glyph = "\uE8C8", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Foreground = new SolidColorBrush(Colors.White) },
                linkText
            }
        };
        var linkBox = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(15, 255, 255, 255)),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10 * _scale),
            Child = linkRow
        };
        // Copies the link to the system clipboard, shows "Copied!" for 1500 ms, then restores the
        // URL. ConfigureAwait(true) resumes on the UI thread, which the TextBlock update after the
        // delay needs.
        linkBox.Tapped += async (_, _) =>
        {
            var copy = new DataPackage();
            copy.SetText(ReferralUrl);
            Clipboard.SetContent(copy);
            _copiedReferral = true;
            linkText.Text = "Copied!";
            await System.Threading.Tasks.Task.Delay(1500).ConfigureAwait(true);
            _copiedReferral = false;
            linkText.Text = ReferralUrl;
        };
        card.Children.Add(linkBox);
        card.Children.Add(Hex("Invite friends and earn free subscription days", 0xACACAC, 12));
        return card;
    }

    private UIElement DeleteButton()
    {
        var label = new TextBlock
        {
            Text = "Delete Account",
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE2, 0x4B, 0x4A)),
            FontFamily = Blinker, FontSize = 13 * _scale,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var btn = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(25, 0xE2, 0x4B, 0x4A)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 0xE2, 0x4B, 0x4A)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Child = label
        };
        btn.Tapped += async (_, _) => await ConfirmDeleteAsync();
        return btn;
    }

    private async System.Threading.Tasks.Task ConfirmDeleteAsync()
    {
        var dialog = new ContentDialog
        {
            Title = "Delete your account?",
            Content = "This cannot be undone from the app.",
            PrimaryButtonText = "Delete Account",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            try { await ServiceLocator.AccountRepository.DeleteAccountAsync().ConfigureAwait(true); }
            catch
            {
                // The account still exists: say so and stay signed in.
                await new ContentDialog
                {
                    Title = "Could not delete your account",
                    Content = "Please check your connection and try again.",
                    CloseButtonText = "OK",
                    XamlRoot = XamlRoot
                }.ShowAsync();
                // Returning here skips the sign-out callback, so a failed delete leaves the user
                // on this screen.
                return;
            }
            // Reached only after the delete call completes without throwing.
            _onSignedOut();
        }
    }

    /// <summary>
    /// Returns a plain Border instead of a Button; callers attach their own Tapped handlers.
    /// </summary>
    private Border OutlinedButton(string text)
    {
        var label = new TextBlock
        {
            Text = text, Foreground = new SolidColorBrush(Colors.White),
            FontFamily = Blinker, FontSize = 16 * _scale,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        return new Border
        {
            Background = new SolidColorBrush(Colors.Black),
            BorderBrush = new SolidColorBrush(Colors.White), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14 * _scale), Padding = new Thickness(14 * _scale),
            Child = label
        };
    }

    private TextBlock White(string text, double size, double alpha) => new()
    {
        Text = text, FontFamily = Blinker, FontSize = size * _scale, TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(alpha * 255), 255, 255, 255))
    };

    private TextBlock Hex(string text, uint rgb, double size) => new()
    {
        Text = text, FontFamily = Blinker, FontSize = size * _scale, TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(
            255, (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)))
    };
}
