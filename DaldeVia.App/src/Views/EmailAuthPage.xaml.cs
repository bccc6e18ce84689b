using DaldeVia.Core.Data.Repository;
using DaldeVia.Core.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.ComponentModel;
using Windows.System;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Email Authentication — an email entry step followed by a code entry step, with a spinner
/// on the primary button and a resend link that dims while cooling down.
///
/// Binding approach — per-property observation:
///   PropertyChanged drives a single Render() that pushes view-model values into the
///   controls; field text is pushed back via FloatingLabelField.Text callbacks.
/// </summary>
public sealed partial class EmailAuthPage : Page
{
    private DaldeVia.Core.UI.RootViewModel? _root;
    private readonly EmailAuthViewModel _vm = new EmailAuthViewModel(auth: null);

    public EmailAuthPage()
    {
        InitializeComponent();

        _vm.Verified += OnVerified;
        _vm.PropertyChanged += OnVmPropertyChanged;
        // Field edits flow into the view model. Render writes back only when the values differ, so
        // the two directions do not loop.
        EmailField.RegisterPropertyChangedCallback(
            FloatingLabelField.TextProperty,
            (_, _) => _vm.Email = EmailField.Text);
        CodeField.RegisterPropertyChangedCallback(
            FloatingLabelField.TextProperty,
            (_, _) => _vm.Code = CodeField.Text);
        // Detach both handlers, then dispose the view model.
        Unloaded += (_, _) =>
        {
            _vm.Verified -= OnVerified;
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.Dispose();
        };
        EmailField.Width = 380;
        CodeField.Width = 380;
        PrimaryButton.Width = 380;
        GoogleText.Visibility = RootViewModel.IsGoogleSignInAvailable ? Visibility.Visible : Visibility.Collapsed;

        // An initial render makes the first frame match the view model's starting step.
        Render();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // _root stays null until navigation supplies it. The Google and verified actions do
        // nothing before then.
        _root = e.Parameter as DaldeVia.Core.UI.RootViewModel;
    }

    // -- rendering --

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e) => Render();

    private void Render()
    {
        var isEmail = _vm.Step == EmailAuthStep.Email;

        TitleText.Text = isEmail ? "Sign in with your email" : "Enter the code we emailed";
        EmailField.Visibility = isEmail ? Visibility.Visible : Visibility.Collapsed;
        CodeField.Visibility = isEmail ? Visibility.Collapsed : Visibility.Visible;

        // Guarded so that writing identical text does not fire the field's property callback
        // again.
        if (EmailField.Text != _vm.Email) EmailField.Text = _vm.Email;
        if (CodeField.Text != _vm.Code) CodeField.Text = _vm.Code;

        // Resend link (code step only) — dims while cooling down.
        if (isEmail)
        {
            ResendText.Visibility = Visibility.Collapsed;
        }
        else
        {
            ResendText.Visibility = Visibility.Visible;
            var cooling = _vm.ResendCooldown > 0;
            ResendText.Text = cooling ? $"Resend code in {_vm.ResendCooldown}s" : "Resend code";
            // While cooling, 0.4 gives alpha 102; otherwise 0.75 gives 191.
            ResendText.Foreground = new SolidColorBrush(
                Color.FromArgb((byte)((cooling ? 0.4 : 0.75) * 255), 255, 255, 255));
        }

        InfoText.Text = _vm.Info ?? "";
        InfoText.Visibility = string.IsNullOrEmpty(_vm.Info) ? Visibility.Collapsed : Visibility.Visible;
        ErrorText.Text = _vm.Error ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(_vm.Error) ? Visibility.Collapsed : Visibility.Visible;

        // Primary button — white fill at 90% opacity; 40% when disabled.
        PrimaryButton.Background = new SolidColorBrush(
            Color.FromArgb((byte)((_vm.PrimaryEnabled ? 0.9 : 0.4) * 255), 255, 255, 255));
        PrimaryLabel.Text = isEmail ? "Send code" : "Verify";
        PrimaryLabel.Visibility = _vm.IsWorking ? Visibility.Collapsed : Visibility.Visible;
        PrimarySpinner.Visibility = _vm.IsWorking ? Visibility.Visible : Visibility.Collapsed;
        PrimarySpinner.RingColor = new SolidColorBrush(Microsoft.UI.Colors.Black);
    }

    /// <summary>Shows a message from outside the form (a Google sign-in that did not complete).</summary>
    public void ShowMessage(string message)
    {
        // Set directly, so the next Render replaces it with the view model's Error and hides it if
        // that is empty.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    // -- actions --

    private void OnPrimaryTapped(object sender, TappedRoutedEventArgs e)
    {
        // The button is tap-driven with no disabled state, so this guard is what ignores taps
        // while it is disabled.
        if (!_vm.PrimaryEnabled) return;
        _ = _vm.OnPrimaryAsync();
    }

    private void OnResendTapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps are ignored during the cooldown or while a request is running.
        if (_vm.ResendCooldown == 0 && !_vm.IsWorking) _ = _vm.SendCodeAsync(resend: true);
    }

    private void OnUseGoogleTapped(object sender, TappedRoutedEventArgs e) =>
        _root?.GoToGoogleAuth();

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape goes back only from the code step. On the email step the key is left unhandled.
        if (e.Key == VirtualKey.Escape && _vm.Step == EmailAuthStep.Code)
        {
            _vm.BackToEmailStep();
            e.Handled = true;
        }
    }

    // Verified carries the session token (already stored); the root remembers the verified address.
    private void OnVerified(string token) => _ = _root?.DidAuthenticateWithEmailAsync(_vm.Email.Trim());
}
