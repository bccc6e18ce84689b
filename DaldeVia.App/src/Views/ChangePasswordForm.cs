/*
 * Lets the user change their password from two secure fields, with a message line and a white
 * Border that acts as the Save button. A tap runs SaveAsync, which swaps the button label for a
 * black spinner and calls AccountRepository.ChangePasswordAsync. On success it shows green text
 * and clears both fields. On failure it shows red text, using the server's message when the
 * exception is an ApiServerException. It restores the button in every case.
 */
using DaldeVia.Core.Core;
using DaldeVia.Core.Data.Remote;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DaldeVia.App.Views;

// Change the signed-in account's password. [_working] debounces the Save tap.
internal sealed class ChangePasswordForm : UserControl
{
    private readonly double _scale;
    private readonly FloatingLabelField _current = new() { Label = "Current Password", Secure = true };
    private readonly FloatingLabelField _new = new() { Label = "New Password", Secure = true };
    private readonly TextBlock _message = new();
    private readonly Border _button = new();
    private readonly TextBlock _buttonLabel = new();
    // Black ring on the white Save button while the password change is in flight.
    private readonly ApexSpinner _spinner = new() { Diameter = ApexSpinner.Inline, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Set for the duration of a save so that repeated taps start only one request.
    /// </summary>
    private bool _working;

    public ChangePasswordForm(double scale)
    {
        _scale = scale <= 0 ? 1 : scale;

        var blinker = new FontFamily("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");
        _message.FontFamily = blinker;
        _message.FontSize = 14 * _scale;
        _message.TextWrapping = TextWrapping.Wrap;
        _message.Visibility = Visibility.Collapsed;

        _buttonLabel.Text = "Save";
        _buttonLabel.Foreground = new SolidColorBrush(Colors.Black);
        _buttonLabel.FontFamily = blinker;
        _buttonLabel.FontSize = 16 * _scale;
        _buttonLabel.HorizontalAlignment = HorizontalAlignment.Center;

        _spinner.RingColor = new SolidColorBrush(Colors.Black);
        _spinner.HorizontalAlignment = HorizontalAlignment.Center;
        var buttonContent = new Grid();
        buttonContent.Children.Add(_buttonLabel);
        // The label and the spinner share one grid cell, and SaveAsync keeps exactly one of them
        // visible.
        buttonContent.Children.Add(_spinner);

        _button.Background = new SolidColorBrush(Colors.White);
        _button.CornerRadius = new CornerRadius(14 * _scale);
        _button.Padding = new Thickness(14 * _scale);
        _button.Child = buttonContent;
        // The async lambda awaits SaveAsync, which handles its own exceptions.
        _button.Tapped += async (_, _) => await SaveAsync();

        var stack = new StackPanel { Spacing = 14 * _scale };
        stack.Children.Add(_current);
        stack.Children.Add(_new);
        stack.Children.Add(_message);
        stack.Children.Add(_button);
        Content = stack;
    }

    private async Task SaveAsync()
    {
        if (_working)
            return;
        // The flag is set before the first await, so a second tap during the request returns
        // immediately.
        _working = true;
        _buttonLabel.Visibility = Visibility.Collapsed;
        _spinner.Visibility = Visibility.Visible;
        try
        {
            await ServiceLocator.AccountRepository.ChangePasswordAsync(_current.Text, _new.Text).ConfigureAwait(true);
            _message.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 24, 174, 79));
            _message.Text = "Password updated.";
            _current.Text = "";
            _new.Text = "";
        }
        catch (Exception ex)
        {
            _message.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 226, 75, 74));
            // Other exception types fall back to the generic text.
            _message.Text = (ex as ApiServerException)?.ServerMessage ?? "Could not update password.";
        }
        finally
        {
            // Running in finally means the button is restored and the message shown whether the
            // call succeeded or threw.
            _message.Visibility = Visibility.Visible;
            _working = false;
            _spinner.Visibility = Visibility.Collapsed;
            _buttonLabel.Visibility = Visibility.Visible;
        }
    }
}
