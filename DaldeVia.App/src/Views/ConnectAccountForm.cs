/*
 * Runs a two-step inline sign-in to another account: first it requests a login code for an email,
 * then it verifies the code the user types. One button and one field serve both steps. SubmitAsync
 * branches on the step counter, swaps the field's label and kind after the request succeeds, and
 * calls the done callback once verification succeeds. A working flag keeps repeated taps from
 * starting a second request while one is pending.
 */
using DaldeVia.Core.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace DaldeVia.App.Views;

/// <summary>
/// Two-step inline form: (1) email -> RequestLoginCode, (2) 6-digit code ->
/// VerifyLoginCode.
/// </summary>
internal sealed class ConnectAccountForm : UserControl
{
    private readonly double _scale;
    private readonly string? _currentEmail;
    private readonly Action _onDone;

    /// <summary>
    /// 0 means the email is being entered and 1 means the code is being entered. The value only
    /// moves to 1 after the code request succeeds.
    /// </summary>
    private int _step;
    private bool _working;
    /// <summary>
    /// Holds the email the code was sent to, so the verify step uses that address even after the
    /// field is cleared for the code.
    /// </summary>
    private string _targetEmail = "";

    private readonly StackPanel _root = new() { Spacing = 10, Margin = new Thickness(0, 10, 0, 0) };
    private readonly FloatingLabelField _field = new();
    private readonly TextBlock _info = new();
    private readonly TextBlock _error = new();
    private readonly Border _button = new();
    private readonly TextBlock _buttonLabel = new();
    private readonly ApexSpinner _spinner = new()
    {
        Diameter = ApexSpinner.Inline,
        Visibility = Visibility.Collapsed
    };

    public ConnectAccountForm(double scale, string? currentEmail, Action onDone)
    {
        _scale = scale <= 0 ? 1.0 : scale;
        _currentEmail = currentEmail;
        _onDone = onDone;

        _field.Label = "Email to connect";
        _field.Kind = FloatingLabelField.FieldKind.Email;

        var blinker = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
        _info.FontFamily = _error.FontFamily = blinker;
        _info.FontSize = _error.FontSize = 12 * _scale;
        _info.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(178, 255, 255, 255));
        _error.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE2, 0x4B, 0x4A));
        _info.TextWrapping = _error.TextWrapping = TextWrapping.Wrap;
        _info.Visibility = _error.Visibility = Visibility.Collapsed;

        _buttonLabel.Text = "Verify";
        _buttonLabel.Foreground = new SolidColorBrush(Colors.Black);
        _buttonLabel.FontFamily = blinker;
        _buttonLabel.FontSize = 16 * _scale;

        _spinner.RingColor = new SolidColorBrush(Colors.Black);
        var buttonStack = new Grid();
        buttonStack.Children.Add(_buttonLabel);
        buttonStack.Children.Add(_spinner);
        _buttonLabel.HorizontalAlignment = _spinner.HorizontalAlignment = HorizontalAlignment.Center;
        _button.Background = new SolidColorBrush(Colors.White);
        _button.CornerRadius = new CornerRadius(14 * _scale);
        _button.Padding = new Thickness(14 * _scale);
        _button.Child = buttonStack;
        _button.Tapped += async (_, _) => await SubmitAsync();

        _root.Children.Add(_field);
        _root.Children.Add(_info);
        _root.Children.Add(_error);
        _root.Children.Add(_button);
        Content = _root;
    }

    private async System.Threading.Tasks.Task SubmitAsync()
    {
        // Ignoring taps while busy stops double-taps from sending two requests or verifying twice.
        if (_working) return;
        _working = true;
        _error.Visibility = Visibility.Collapsed;
        _buttonLabel.Visibility = Visibility.Collapsed;
        _spinner.Visibility = Visibility.Visible;
        try
        {
            if (_step == 0)
            {
                // The email is trimmed and lower-cased before comparing. When no current email is
                // known the comparison is always false, so the request goes ahead.
                var target = _field.Text.Trim().ToLowerInvariant();
                if (target == _currentEmail?.ToLowerInvariant())
                {
                    Show(_info, "You're already signed in with this account.");
                    // Returning here still runs the finally block, so the button label comes back.
                    return;
                }
                await ServiceLocator.AuthRepository.RequestLoginCodeAsync(target).ConfigureAwait(true);
                _targetEmail = target;
                _step = 1;
                _field.Label = "6-digit code";
                _field.Kind = FloatingLabelField.FieldKind.Number;
                _field.Text = "";
                _buttonLabel.Text = "Confirm code";
                Show(_info, $"We emailed a code to {target}.");
            }
            else
            {
                // Keeps only the digits, so "12 34-56" becomes "123456" before verification.
                var digits = new string(_field.Text.Where(char.IsDigit).ToArray());
                await ServiceLocator.AuthRepository.VerifyLoginCodeAsync(_targetEmail, digits).ConfigureAwait(true);
                _onDone();
            }
        }
        catch
        {
            // The step picks the message. A failed request leaves the step at 0, so any failure
            // there shows the send error.
            Show(_error, _step == 0
                ? "Could not send the code. Please try again."
                : "Invalid or expired code.");
        }
        finally
        {
            // Resets on success, on failure and on the early return, so the button always becomes
            // usable again.
            _working = false;
            _spinner.Visibility = Visibility.Collapsed;
            _buttonLabel.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Sets the text and shows the block. Info text is never hidden again, only replaced; error
    /// text is hidden at the start of each submit.
    /// </summary>
    private static void Show(TextBlock t, string text)
    {
        t.Text = text;
        t.Visibility = Visibility.Visible;
    }
}
