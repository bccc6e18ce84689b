/*
 * Builds a collapsible account panel whose body Render discards and rebuilds each time the header
 * is tapped or a step changes state. Render reads the profile to pick the sections: email
 * verification only when the profile reports it unverified, a set-password flow when the auth
 * provider is "google", and an email-change form every time. Each button passes its repository
 * call to Run, which allows one call at a time and turns any exception into an error line. All
 * sections share one message TextBlock, which Report fills and Render moves into each new panel.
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

/// <summary>
///     Email + recovery controls: email verification, adding a password to a
///     Google sign-in, and changing the account's email address.
/// </summary>
public sealed class AccountRecoveryScreen : UserControl
{
    private readonly UserProfile _profile;
    /// <summary>
    /// Multiplier applied to every font size and to the header button's corner radius and padding.
    /// </summary>
    private readonly double _scale;
    private readonly StackPanel _root = new();
    private readonly StackPanel _bodyHost = new();
    private readonly TextBlock _message = new();
    /// <summary>
    /// Whether the body is shown; the header toggles it and Render reads it.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// Shared by every button, so while any request runs, taps on all the others do nothing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Selects which half of the set-password flow Render draws. It lives outside the rebuilt
    /// controls, so it survives each Render.
    /// </summary>
    private bool _setPwCodeSent;

    public AccountRecoveryScreen(UserProfile profile, double scale)
    {
        _profile = profile;
        // A zero or negative scale falls back to 1, so a scale of 0 gives 12-point message text
        // instead of zero-size text.
        _scale = scale <= 0 ? 1 : scale;

        var toggle = OutlinedButton("Email & Recovery");
        // The header is a tappable Border rather than a Button, so the Tapped event stands in for
        // a click.
        toggle.Tapped += (_, _) => { _expanded = !_expanded; Render(); };

        _message.FontFamily = Blinker;
        _message.TextWrapping = TextWrapping.Wrap;
        _root.Spacing = 0;
        _root.Children.Add(toggle);
        _root.Children.Add(_bodyHost);
        Content = _root;
        Render();
    }

    /// <summary>
    /// The error flag chooses between the error colour and the success colour. Size is reapplied on
    /// every call from the current scale.
    /// </summary>
    private void Report(string text, bool error)
    {
        _message.Text = text;
        _message.FontSize = 12 * _scale;
        _message.Foreground = new SolidColorBrush(error
            ? Windows.UI.Color.FromArgb(255, 226, 75, 74)
            : Windows.UI.Color.FromArgb(255, 123, 199, 123));
        // An empty string hides the line entirely, so no blank gap is left in the panel.
        _message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Render()
    {
        // Clearing the host drops the old card, but the old inner panel still holds _message.
        _bodyHost.Children.Clear();
        // A XAML element can have only one parent, so _message must be detached before the new
        // panel adds it again. Otherwise that add would throw.
        if (_message.Parent is Panel previous) previous.Children.Remove(_message);
        // When collapsed, the message stays detached, so any reported text is not shown until the
        // section is reopened.
        if (!_expanded) return;

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(_message);

        // Compares with false explicitly, so a null profile skips this section.
        if (_profile?.EmailVerified == false)
        {
            panel.Children.Add(Semibold("Verify your email", 14));
            panel.Children.Add(Faded("Your address isn't confirmed yet. Without it we can't send you a password reset.", 12));
            var verifyCode = PlainField("Verification code", numeric: true);
            var sendCode = SmallButton("Send code", true);
            // Run swallows the exception and shows the fallback text. The success message is
            // reported inside the action, so it appears only if the call returns.
            sendCode.Tapped += async (_, _) => await Run(
                async () => { await ServiceLocator.AccountRepository.ResendVerificationEmailAsync().ConfigureAwait(true); Report("Code sent. Check your inbox.", false); },
                "Could not send the code.");
            panel.Children.Add(sendCode);

            panel.Children.Add(verifyCode);

            var verify = SmallButton("Verify", true);
            verify.Tapped += async (_, _) =>
            {
                var code = GetText(verifyCode);
                // Codes shorter than four characters are ignored with no message. For example,
                // "123" does nothing, and "1234" is sent.
                if (code.Length < 4) return;
                await Run(async () =>
                {
                    await ServiceLocator.AccountRepository.VerifyEmailAsync(code).ConfigureAwait(true);
                    SetText(verifyCode, "");
                    Report("Email verified.", false);
                }, "That code didn't match.");
            };
            panel.Children.Add(verify);
            panel.Children.Add(DividerLine());
        }

        // An account that signs in with Google can add a password through an
        // emailed code, like the other steps in this section.
        if (string.Equals(_profile?.AuthProvider, "google", StringComparison.OrdinalIgnoreCase))
        {
            panel.Children.Add(Semibold("Add a password", 14));
            panel.Children.Add(Faded("You signed in with Google. Adding a password lets you sign in without it, and recover the account if you lose access to that Google account.", 12));

            // Before a code is requested, only the request button shows. Afterwards, the code and
            // password fields replace it.
            if (!_setPwCodeSent)
            {
                var sendCode = SmallButton("Email me a code", true);
                sendCode.Tapped += async (_, _) => await Run(
                    async () =>
                    {
                        await ServiceLocator.AccountRepository.RequestSetPasswordCodeAsync().ConfigureAwait(true);
                        _setPwCodeSent = true;
                        Report("Code sent. Check your inbox.", false);
                        // Report runs before Render, so the new text is already set when Render
                        // moves _message into the rebuilt panel.
                        Render();
                    },
                    "Could not send the code.");
                panel.Children.Add(sendCode);
            }
            else
            {
                var codeField = PlainField("Emailed code", numeric: true);
                var pwField = PlainField("New password", secure: true);
                panel.Children.Add(codeField);
                panel.Children.Add(pwField);
                var submit = SmallButton("Set password", true);
                submit.Tapped += async (_, _) =>
                {
                    var code = GetText(codeField);
                    var pw = GetText(pwField);
                    // Both limits must pass before anything is sent: a code of at least 4
                    // characters and a password of at least 8. A 7-character password returns
                    // silently.
                    if (code.Length < 4 || pw.Length < 8) return;
                    await Run(async () =>
                    {
                        await ServiceLocator.AccountRepository.SetPasswordAsync(code, pw).ConfigureAwait(true);
                        // Resetting the flag makes the next Render show the request button again.
                        // The fields are thrown away with the old panel, so they need no clearing.
                        _setPwCodeSent = false;
                        Report("Password set. You can now sign in with your email.", false);
                        Render();
                    }, "Could not set the password. Check the code.");
                };
                panel.Children.Add(submit);
            }
            panel.Children.Add(DividerLine());
        }

        panel.Children.Add(Semibold("Change email address", 14));
        panel.Children.Add(Faded("We'll email a confirmation link to the NEW address. The change only takes effect once you open it.", 12));
        var newEmail = PlainField("New email address");
        panel.Children.Add(newEmail);

        var send = SmallButton("Send confirmation", true);
        send.Tapped += async (_, _) =>
        {
            var email = GetText(newEmail);
            // A quick local check: the text must contain '@' and differ from the current email by
            // case-sensitive comparison. Otherwise the tap is ignored.
            if (!email.Contains('@') || email == _profile?.Email) return;
            await Run(async () =>
            {
                await ServiceLocator.AccountRepository.RequestEmailChangeAsync(email).ConfigureAwait(true);
                SetText(newEmail, "");
                Report("Confirmation sent to the new address.", false);
            }, "Could not start the change. That address may already be in use.");
        };
        panel.Children.Add(send);

        var card = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x0A, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Child = panel
        };
        _bodyHost.Children.Add(card);
    }

    /// <summary>
    /// Wraps a button's work so that one request runs at a time. Any exception becomes the given
    /// error text.
    /// </summary>
    private async Task Run(Func<Task> action, string errorText)
    {
        // A tap that arrives while another request is pending is dropped rather than queued.
        if (_busy) return;
        _busy = true;
        try
        {
            // Keeping the captured context means the code after each await runs on the UI thread.
            // That code sets control text and calls Render.
            await action().ConfigureAwait(true);
        }
        catch
        {
            // The exception itself is discarded. Only the caller's fixed message is shown.
            Report(errorText, error: true);
        }
        finally
        {
            // The flag is cleared in finally, so a failed request does not lock out later taps.
            _busy = false;
        }
    }

    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    private Border OutlinedButton(string text)
    {
        var label = new TextBlock
        {
            Text = text, Foreground = new SolidColorBrush(Colors.White),
            FontFamily = Blinker, FontSize = 16 * _scale,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        return new Border
        {
            Background = new SolidColorBrush(Colors.Black),
            BorderBrush = new SolidColorBrush(Colors.White), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14 * _scale), Padding = new Thickness(14 * _scale),
            Child = label, HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// The enabled flag lowers opacity. Text alpha drops to 128, and background alpha becomes 0.45
    /// × 255, which the byte cast truncates to 114. Tapping still works either way.
    /// </summary>
    private Border SmallButton(string text, bool enabled)
    {
        var label = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(enabled ? 255 : 128), 0, 0, 0)),
            FontFamily = Blinker, FontWeight = FontWeights.SemiBold, FontSize = 13 * _scale
        };
        return new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)((enabled ? 1.0 : 0.45) * 255), 255, 255, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = label
        };
    }

    /// <summary>
    /// Wraps an input in a styled Border. GetText and SetText later find the input through the
    /// Border's Child. Secure takes priority, so numeric is ignored when both are set.
    /// </summary>
    private Border PlainField(string hint, bool numeric = false, bool secure = false)
    {
        FrameworkElement child;
        if (secure)
        {
            child = new PasswordBox
            {
                PlaceholderText = hint,
                FontFamily = Blinker, FontSize = 14 * _scale,
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0)
            };
        }
        else
        {
            var inputBox = new TextBox
            {
                PlaceholderText = hint,
                FontFamily = Blinker, FontSize = 14 * _scale,
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0)
            };
            // The Number input scope asks touch keyboards for a numeric layout. It does not stop
            // other characters from being typed.
            if (numeric)
            {
                var scope = new Microsoft.UI.Xaml.Input.InputScope();
                scope.Names.Add(new Microsoft.UI.Xaml.Input.InputScopeName(
                    Microsoft.UI.Xaml.Input.InputScopeNameValue.Number));
                inputBox.InputScope = scope;
            }
            child = inputBox;
        }
        return new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(17, 255, 255, 255)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 12, 10, 12),
            Child = child
        };
    }

    /// <summary>
    /// Reads TextBox.Text or PasswordBox.Password, depending on the child. Any other child yields
    /// an empty string, which fails every length check.
    /// </summary>
    private static string GetText(Border field)
        => field.Child is TextBox tb ? tb.Text
        : field.Child is PasswordBox pb ? pb.Password
        : "";

    /// <summary>
    /// Mirrors GetText. For a child that is neither input type, nothing happens.
    /// </summary>
    private static void SetText(Border field, string value)
    {
        if (field.Child is TextBox tb) tb.Text = value;
        else if (field.Child is PasswordBox pb) pb.Password = value;
    }

    /// <summary>
    /// A 1-pixel strip at low alpha that separates the sections inside the card.
    /// </summary>
    private Border DividerLine() => new()
    {
        Height = 1,
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(17, 255, 255, 255)),
        Margin = new Thickness(0, 2, 0, 2)
    };

    private TextBlock Semibold(string text, double size) => new()
    {
        Text = text, FontFamily = Blinker, FontWeight = FontWeights.SemiBold,
        FontSize = size * _scale, Foreground = new SolidColorBrush(Colors.White),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Alpha 153 is 60% opacity, which sets helper text visibly below the white headings.
    /// </summary>
    private TextBlock Faded(string text, double size) => new()
    {
        Text = text, FontFamily = Blinker, FontSize = size * _scale,
        Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255)),
        TextWrapping = TextWrapping.Wrap
    };
}
