/*
 * Builds a rounded input whose label sits centered until the inner editor has focus or Text is
 * non-empty, then shrinks and moves up inside the border. The Text dependency property is kept in
 * step with whichever inner editor exists: editor change events write Text, and the Text callback
 * writes back to the editor only when the values differ, which ends the round trip. Changing
 * Secure rebuilds the editor as a PasswordBox or TextBox, and Kind sets the TextBox keyboard
 * scope. Focus events animate the border and label, while Text changes move the label at once.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace DaldeVia.App.Views;

// A pill input with a floating label: when focused (or filled) the label rises
// to the top inside the border. Set Text, listen to changes.
// Compact by design (68 px).
public sealed class FloatingLabelField : UserControl
{
    /// <summary>
    /// Each instance builds its own brushes from these colors, so animating a brush's Color in
    /// AnimateBrush changes only this field.
    /// </summary>
    private static readonly Windows.UI.Color FieldFill = Windows.UI.Color.FromArgb(122, 21, 21, 21);
    private static readonly Windows.UI.Color BorderIdle = Windows.UI.Color.FromArgb(20, 255, 255, 255);
    private static readonly Windows.UI.Color BorderFocused = Windows.UI.Color.FromArgb(76, 255, 255, 255);
    private static readonly Windows.UI.Color LabelResting = Windows.UI.Color.FromArgb(255, 204, 210, 211);
    private static readonly Windows.UI.Color LabelFloating = Windows.UI.Color.FromArgb(153, 255, 255, 255);

    private static readonly FontFamily Blinker = new("ms-appx:///Assets/Fonts/blinker_regular.ttf#Blinker");

    private const double FieldHeight = 68;
    /// <summary>
    /// 68 - 18 gives a 50 px editor, which is shorter than the 68 px grid it sits in.
    /// </summary>
    private const double InnerHeight = FieldHeight - 18; // vertical padding

    private readonly Grid _grid = new();
    private readonly Border _border = new();
    private readonly TextBlock _label = new();
    /// <summary>
    /// Used as the label's RenderTransform, so changing Y moves the label without changing layout.
    /// </summary>
    private readonly TranslateTransform _labelShift = new();

    /// <summary>
    /// After BuildInput, exactly one of _textBox and _passwordBox is set, chosen by Secure.
    /// </summary>
    private TextBox? _textBox;
    /// <summary>
    /// Keeps the most recent float animation so the non-animated path can stop it and its end
    /// values stop holding.
    /// </summary>
    private Storyboard? _floatStoryboard;
    private PasswordBox? _passwordBox;

    public FloatingLabelField()
    {
        Height = FieldHeight;

        _border.CornerRadius = new CornerRadius(10);
        _border.Background = new SolidColorBrush(FieldFill);
        _border.BorderBrush = new SolidColorBrush(BorderIdle);
        _border.BorderThickness = new Thickness(1);

        _label.FontFamily = Blinker;
        _label.FontSize = 15;
        _label.Foreground = new SolidColorBrush(LabelResting);
        _label.RenderTransform = _labelShift;
        // The label is drawn above the editor, so turning off hit testing lets clicks on the label
        // reach the editor.
        _label.IsHitTestVisible = false;
        _label.HorizontalAlignment = HorizontalAlignment.Left;
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.Margin = new Thickness(13, 0, 0, 0);

        _grid.Children.Add(_border);
        _grid.Children.Add(_label);
        Content = _grid;

        // Secure still has its default of false here, so construction always starts with a
        // TextBox.
        BuildInput();
        UpdateFloat(animate: false);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FloatingLabelField),
            new PropertyMetadata("", static (d, e) => ((FloatingLabelField)d)._label.Text = (string)e.NewValue!));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FloatingLabelField),
            new PropertyMetadata("", static (d, e) =>
            {
                var f = (FloatingLabelField)d;
                // A null Text is treated as an empty string.
                var text = (string)(e.NewValue ?? "");
                // When the change came from the editor's own event, the values already match, so
                // nothing is written back and the update stops there.
                if (f._textBox is not null && f._textBox.Text != text)
                    f._textBox.Text = text;
                if (f._passwordBox is not null && f._passwordBox.Password != text)
                    f._passwordBox.Password = text;
                // Text set from code moves the label at once, with no animation.
                f.UpdateFloat(animate: false);
            }));

    public enum FieldKind { Text, Email, Number }

    public FieldKind Kind
    {
        get => (FieldKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(FieldKind), typeof(FloatingLabelField),
            new PropertyMetadata(FieldKind.Text, static (d, _) => ((FloatingLabelField)d).ApplyKind()));

    public bool Secure
    {
        get => (bool)GetValue(SecureProperty);
        set => SetValue(SecureProperty, value);
    }

    public static readonly DependencyProperty SecureProperty =
        DependencyProperty.Register(nameof(Secure), typeof(bool), typeof(FloatingLabelField),
            new PropertyMetadata(false, static (d, _) => ((FloatingLabelField)d).BuildInput()));

    private void BuildInput()
    {
        if (_textBox is not null) _grid.Children.Remove(_textBox);
        if (_passwordBox is not null) _grid.Children.Remove(_passwordBox);
        _textBox = null;
        _passwordBox = null;

        if (Secure)
        {
            // The top padding of 22 and the bottom content alignment put typed text below the
            // raised label. The TextBox below uses the same layout.
            var pw = new PasswordBox
            {
                FontFamily = Blinker,
                FontSize = 17,
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                Padding = new Thickness(11, 22, 11, 6),
                VerticalAlignment = VerticalAlignment.Stretch,
                Height = InnerHeight,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Password = Text,
            };
            _passwordBox = pw;
            // Writing Text here runs the TextProperty callback. That callback finds the same value
            // and leaves the editor alone.
            _passwordBox.PasswordChanged += (_, _) => { Text = _passwordBox!.Password; UpdateFloat(animate: false); };
            _passwordBox.GotFocus += (_, _) => { SetBorder(true); UpdateFloat(animate: true); };
            _passwordBox.LostFocus += (_, _) => { SetBorder(false); UpdateFloat(animate: true); };
            // Index 1 puts the editor above the border (index 0) and below the label, so the label
            // is drawn on top.
            _grid.Children.Insert(1, _passwordBox);
        }
        else
        {
            var tb = new TextBox
            {
                FontFamily = Blinker,
                FontSize = 17,
                Foreground = new SolidColorBrush(Colors.White),
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                BorderBrush = new SolidColorBrush(Colors.Transparent),
                IsSpellCheckEnabled = false,
                IsTextPredictionEnabled = false,
                Padding = new Thickness(11, 22, 11, 6),
                VerticalAlignment = VerticalAlignment.Stretch,
                Height = InnerHeight,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Text = Text,
            };
            _textBox = tb;
            _textBox.TextChanged += (_, _) => { Text = _textBox!.Text; UpdateFloat(animate: false); };
            _textBox.GotFocus += (_, _) => { SetBorder(true); UpdateFloat(animate: true); };
            _textBox.LostFocus += (_, _) => { SetBorder(false); UpdateFloat(animate: true); };
            _grid.Children.Insert(1, _textBox);
            // Kind is applied again because this TextBox is new and has no input scope yet.
            ApplyKind();
        }

        UpdateFloat(animate: false);
    }

    private void ApplyKind()
    {
        // A PasswordBox gets no input scope.
        if (_textBox is null) return;
        var scope = new InputScope();
        // For example, Email maps to EmailSmtpAddress and Number to Number. Text, or any other
        // value, falls back to Default.
        scope.Names.Add(new InputScopeName(Kind switch
        {
            FieldKind.Email => InputScopeNameValue.EmailSmtpAddress,
            FieldKind.Number => InputScopeNameValue.Number,
            _ => InputScopeNameValue.Default,
        }));
        _textBox.InputScope = scope;
    }

    /// <summary>
    /// Animates the Color of the existing border brush instead of replacing the brush, so the
    /// change fades over 150 ms.
    /// </summary>
    private void SetBorder(bool focused) =>
        AnimateBrush(_border.BorderBrush, focused ? BorderFocused : BorderIdle);

    private void UpdateFloat(bool animate)
    {
        bool focused = HasFocus();
        bool notEmpty = !string.IsNullOrEmpty(Text);
        // An unfocused field holding "abc" stays raised (12 px, Y = -13). An unfocused empty field
        // returns to 15 px and Y = 0.
        bool floated = focused || notEmpty;

        double toFont = floated ? 12 : 15;
        double toY = floated ? -13 : 0;

        // color changes with the state
        _label.Foreground = new SolidColorBrush(floated ? LabelFloating : LabelResting);

        if (!animate)
        {
            _floatStoryboard?.Stop(); // a finished storyboard still holds its end values over these
            _label.FontSize = toFont;
            _labelShift.Y = toY;
            return;
        }

        // Each call builds a new storyboard that animates from the current values to the targets.
        var sb = new Storyboard();
        // FontSize animation runs on the UI thread as a dependent animation. It runs only when
        // EnableDependentAnimation is true.
        var size = new DoubleAnimation { To = toFont, Duration = TimeSpan.FromMilliseconds(150), EnableDependentAnimation = true };
        Storyboard.SetTarget(size, _label);
        Storyboard.SetTargetProperty(size, nameof(TextBlock.FontSize));
        var shift = new DoubleAnimation { To = toY, Duration = TimeSpan.FromMilliseconds(150), EnableDependentAnimation = true };
        Storyboard.SetTarget(shift, _labelShift);
        Storyboard.SetTargetProperty(shift, nameof(TranslateTransform.Y));
        sb.Children.Add(size);
        sb.Children.Add(shift);
        _floatStoryboard = sb;
        sb.Begin();
    }

    private static void AnimateBrush(Brush brush, Windows.UI.Color to)
    {
        // Only a SolidColorBrush is animated. Any other brush is left unchanged.
        if (brush is not SolidColorBrush scb) return;
        var anim = new ColorAnimation { To = to, Duration = TimeSpan.FromMilliseconds(150), EnableDependentAnimation = true };
        var sb = new Storyboard();
        Storyboard.SetTarget(anim, scb);
        Storyboard.SetTargetProperty(anim, nameof(SolidColorBrush.Color));
        sb.Children.Add(anim);
        sb.Begin();
    }

    private bool HasFocus()
    {
        // Pointer, keyboard and programmatic focus all count as focused. Only Unfocused counts as
        // not focused.
        if (_textBox is not null) return _textBox.FocusState != FocusState.Unfocused;
        if (_passwordBox is not null) return _passwordBox.FocusState != FocusState.Unfocused;
        return false;
    }
}
