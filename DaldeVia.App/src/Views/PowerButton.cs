using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using DaldeVia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Power button: wells → bezel gauge ring → raised button
/// with a sweep track. Ring state (polling animation / dim sweep)
/// always comes from <see cref="ConnectionState"/>, so it is ready the moment
/// the user confirms connect, without waiting for the session to come up.
/// </summary>
public sealed class PowerButton : UserControl
{
    public static readonly DependencyProperty BtnScaleProperty =
        DependencyProperty.Register(nameof(BtnScale), typeof(double), typeof(PowerButton),
            new PropertyMetadata(1.0, (d, _) => ((PowerButton)d).ApplyScale()));

    public static readonly DependencyProperty GaugeProgressProperty =
        DependencyProperty.Register(nameof(GaugeProgress), typeof(double), typeof(PowerButton),
            new PropertyMetadata(0.0, (d, _) => ((PowerButton)d)._canvas.Invalidate()));

    public static readonly DependencyProperty RingOpacityProperty =
        DependencyProperty.Register(nameof(RingOpacity), typeof(double), typeof(PowerButton),
            new PropertyMetadata(0.0, (d, _) => ((PowerButton)d)._canvas.Invalidate()));

    private enum GaugeMode { Idle, Connecting, Connected }

    private readonly CanvasControl _canvas = new();
    private readonly FontIcon _icon = new();
    private readonly Dictionary<DependencyProperty, DispatcherQueueTimer> _tweens = new();

    private bool _isConnected;
    private bool _isBusy;
    private GaugeMode _gaugeMode = GaugeMode.Idle;
    private DateTimeOffset _connectStart;
    private double _milestone;
    private DateTimeOffset _milestoneAt;
    private DispatcherQueueTimer? _gaugeTimer;
    private DateTimeOffset _lastFrame;

    public PowerButton()
    {
        _icon.Glyph = "\uE7E8";
        _icon.FontFamily = new FontFamily("Segoe MDL2 Assets");
        _icon.FontSize = 24;
        _icon.Foreground = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255));
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        _icon.VerticalAlignment = VerticalAlignment.Center;
        _icon.IsHitTestVisible = false;

        _canvas.Draw += OnDraw;
        var layout = new Grid();
        layout.Children.Add(_canvas);
        layout.Children.Add(_icon);
        layout.Tapped += OnTapped;
        Content = layout;
        ApplyScale();
    }

    public event EventHandler Tapped;

    public double BtnScale
    {
        get => (double)GetValue(BtnScaleProperty);
        set => SetValue(BtnScaleProperty, value);
    }

    public double GaugeProgress
    {
        get => (double)GetValue(GaugeProgressProperty);
        set => SetValue(GaugeProgressProperty, value);
    }

    public double RingOpacity
    {
        get => (double)GetValue(RingOpacityProperty);
        set => SetValue(RingOpacityProperty, value);
    }

    // ---- state ----------------------------------------------------------

    /// <summary>
    /// Drives the gauge ring and icon from the domain state. RequestingAd
    /// (the pre-connect ad step) and Connecting both poll; Connected runs
    /// the completion arc; Disconnecting/Error collapse back to idle.
    /// </summary>
    public void SetState(ConnectionState state)
    {
        var gauge = state switch
        {
            ConnectionState.Connected => GaugeMode.Connected,
            ConnectionState.RequestingAd or ConnectionState.Connecting => GaugeMode.Connecting,
            _ => GaugeMode.Idle,
        };
        _isConnected = state is ConnectionState.Connected;
        _isBusy = state is ConnectionState.RequestingAd or ConnectionState.Connecting
                        or ConnectionState.Disconnecting;
        if (gauge == _gaugeMode)
        {
            return;
        }

        if (gauge == GaugeMode.Connecting)
        {
            _connectStart = DateTimeOffset.UtcNow;
            _milestone = 0;
        }

        _gaugeMode = gauge;
        _icon.Foreground = new SolidColorBrush(_isConnected
            ? Color.FromArgb(255, 255, 255, 255)
            : Color.FromArgb(64, 255, 255, 255));

        // Ring opacity fades over 350 ms: in while polling, out otherwise.
        Animate(RingOpacityProperty, RingOpacity, gauge == GaugeMode.Connecting ? 1 : 0, 350);
        EnsureGaugeLoop();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Raises the completion milestone toward 0.95 as real connect
    /// milestones are observed. Clamps at 0.95 so Connected's final 100 %
    /// sweep always has a visible gap to close. Ignored once the gauge
    /// leaves the polling phase.
    /// </summary>
    public void SetMilestone(double value)
    {
        if (_gaugeMode != GaugeMode.Connecting)
        {
            return;
        }

        var clamped = Math.Min(0.95, Math.Max(0, value));
        if (clamped <= _milestone)
        {
            return;
        }

        _milestone = clamped;
        _milestoneAt = DateTimeOffset.UtcNow;
        EnsureGaugeLoop();
    }

    /// <summary>
    /// Polling: mostly self-paced — an exponential ease toward 92 % with a
    /// 3.2 s time constant (~65 % at 2 s, ~81 % at 3 s) — raised to any
    /// higher milestone target, which itself eases toward 95 % with a 4 s
    /// time constant. Connected targets 1; Idle zeroes out.
    /// </summary>
    private double GaugeTarget(DateTimeOffset now)
    {
        if (_gaugeMode == GaugeMode.Connected)
        {
            return 1;
        }

        if (_gaugeMode != GaugeMode.Connecting)
        {
            return 0;
        }

        var selfPaced = 0.92 * (1 - Math.Exp(-(now - _connectStart).TotalSeconds / 3.2));
        var milestoned = _milestone <= 0
            ? 0
            : _milestone + (0.95 - _milestone)
                * (1 - Math.Exp(-(now - _milestoneAt).TotalSeconds / 4.0));
        return Math.Min(0.95, Math.Max(selfPaced, milestoned));
    }

    private void EnsureGaugeLoop()
    {
        if (_gaugeTimer is not null || DispatcherQueue is not { } queue)
        {
            return;
        }

        _lastFrame = DateTimeOffset.UtcNow;
        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(16); // ~60 fps
        timer.IsRepeating = true;
        timer.Tick += (t, _) =>
        {
            var now = DateTimeOffset.UtcNow;
            var dt = Math.Clamp((now - _lastFrame).TotalSeconds, 0, 0.1);
            _lastFrame = now;

            var target = GaugeTarget(now);
            // Exponential approach toward the target: 350 ms time constant
            // while polling, 220 ms otherwise; the loop stops once settled.
            var tau = _gaugeMode == GaugeMode.Connecting ? 0.35 : 0.22;
            var progress = GaugeProgress;
            var next = progress + (target - progress) * (1 - Math.Exp(-dt / tau));
            if (Math.Abs(target - next) < 0.001 && _gaugeMode != GaugeMode.Connecting)
            {
                next = target;
                t.Stop();
                _gaugeTimer = null;
            }

            SetValue(GaugeProgressProperty, next);
        };
        _gaugeTimer = timer;
        timer.Start();
    }

    // ---- input ----------------------------------------------------------

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        Tapped?.Invoke(this, EventArgs.Empty);
    }

    // ---- drawing --------------------------------------------------------

    private void ApplyScale()
    {
        var scale = BtnScale <= 0 ? 1 : BtnScale;
        var side = 180 * scale;
        _canvas.Width = side;
        _canvas.Height = side;
        Width = side;
        Height = side;
        _canvas.Invalidate();
    }

    private void Animate(DependencyProperty prop, double from, double to, int durationMs)
    {
        var queue = DispatcherQueue;

        if (_tweens.TryGetValue(prop, out var existing))
        {
            existing.Stop();
            _tweens.Remove(prop);
        }

        if (queue is null || durationMs <= 0 || Math.Abs(to - from) < 1e-9)
        {
            SetValue(prop, to);
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var start = DateTimeOffset.UtcNow;
        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(16);
        timer.IsRepeating = true;
        timer.Tick += (t, _) =>
        {
            var p = Math.Clamp((DateTimeOffset.UtcNow - start).TotalMilliseconds / durationMs, 0, 1);
            SetValue(prop, from + (to - from) * ease.Ease(p));
            if (p >= 1)
            {
                t.Stop();
                _tweens.Remove(prop);
                SetValue(prop, to);
            }
        };
        _tweens[prop] = timer;
        timer.Start();
    }

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        var scale = (float)(BtnScale <= 0 ? 1 : BtnScale);
        var cx = (float)sender.Size.Width / 2f;
        var cy = (float)sender.Size.Height / 2f;
        var center = new Vector2(cx, cy);

        // Layer 1 - outer well (132 px), 20 px blur + 13.5 px blurred drop shadow.
        DrawBlurredDisc(sender, ds, center, 66 * scale, Argb(56, 0, 0, 0), 20 * scale);
        DrawBlurredDisc(sender, ds, new Vector2(cx, cy + 2 * scale), 63 * scale,
            Argb(64, 0, 0, 0), 13.5f * scale);

        // Layer 2 - gauge ring: 1 px sweep track + 4 px progress arc faded
        // in by the ring opacity.
        DrawSweepRing(ds, center, 80 * scale, 1f);
        if (RingOpacity > 0.001 && GaugeProgress > 0.0001)
        {
            using var arc = BuildArc(sender, center, 80 * scale,
                (float)(-Math.PI / 2), (float)(2 * Math.PI * GaugeProgress));
            using var stroke = new CanvasStrokeStyle
            {
                StartCap = CanvasCapStyle.Round,
                EndCap = CanvasCapStyle.Round,
            };
            ds.DrawGeometry(arc, Argb((byte)(0.7 * RingOpacity * 255), 255, 255, 255), 4f * scale, stroke);
        }

        // Layer 3 - button body: 126 px, linear-gradient(#1d1f23, #0e0f10).
        var bodyR = 63 * scale;
        using (var bodyBrush = VerticalGradient(sender, cx, cy, bodyR,
                   Hex(0x1d1f23), Hex(0x0e0f10)))
        {
            ds.FillCircle(center, bodyR, bodyBrush);
        }

        // Layer 4 - inner button, radius 36 px: base fill -> top-lit overlay
        // -> #24262c border. One shared pixel ring regardless of
        // connection state, so the Connect -> Connected switch is static.
        var innerR = 36 * scale;
        ds.FillCircle(center, innerR, Hex(0x0e0f10));
        using (var innerBrush = VerticalGradient(sender, cx, cy, innerR,
                   Argb(0, 29, 31, 35), Argb(255, 29, 31, 35)))
        {
            ds.FillCircle(center, innerR, innerBrush);
        }

        ds.DrawCircle(center, innerR, Hex(0x24262c), 1.125f * scale);

        // Layer 5 - connected halo behind the glyph.
        if (_isConnected)
        {
            DrawBlurredDisc(sender, ds, center, 24, Argb(89, 255, 255, 255), 20);
        }
    }

    private static void DrawSweepRing(CanvasDrawingSession ds, Vector2 center, float radius, float width)
    {
        const int segments = 180;
        Vector2? previous = null;
        for (var s = 0; s <= segments; s++)
        {
            var t = (float)s / segments;
            var angle = -Math.PI / 2 + t * 2 * Math.PI;
            var point = new Vector2(
                center.X + radius * (float)Math.Cos(angle),
                center.Y + radius * (float)Math.Sin(angle));
            if (previous is { } p)
            {
                var midT = (float)(s - 0.5) / segments;
                var a = SweepAlpha(midT);
                ds.DrawLine(p, point, Argb((byte)(a * 255), 255, 255, 255), width);
            }

            previous = point;
        }
    }

    /// <summary>
    /// Sweep alpha along the ring, clockwise from the top: 0.08 over the
    /// first third, falling linearly to 0 across the second third and
    /// rising linearly back to 0.08 across the last.
    /// </summary>
    private static float SweepAlpha(float t)
    {
        const float span = 1f / 3f;
        if (t <= span)
        {
            return 0.08f;
        }

        if (t <= 2 * span)
        {
            return 0.08f * (1 - (t - span) / span);
        }

        return 0.08f * ((t - 2 * span) / span);
    }

    private static CanvasGeometry BuildArc(ICanvasResourceCreator rc, Vector2 center, float r,
        float startAngle, float sweep)
    {
        var start = new Vector2(
            center.X + r * (float)Math.Cos(startAngle),
            center.Y + r * (float)Math.Sin(startAngle));
        using var builder = new CanvasPathBuilder(rc);
        builder.BeginFigure(start);
        builder.AddArc(center, r, r, startAngle, sweep);
        builder.EndFigure(CanvasFigureLoop.Open);
        return CanvasGeometry.CreatePath(builder);
    }

    /// <summary>
    /// Fills a circle through a Gaussian blur over a command-list picture.
    /// </summary>
    private static void DrawBlurredDisc(ICanvasResourceCreator rc, CanvasDrawingSession ds,
        Vector2 center, float radius, Color color, float blur)
    {
        using var source = new CanvasCommandList(rc);
        using (var list = source.CreateDrawingSession())
        {
            list.FillCircle(center, radius, color);
        }

        using var blurred = new GaussianBlurEffect { Source = source, BlurAmount = blur };
        ds.DrawImage(blurred);
    }

    private static CanvasLinearGradientBrush VerticalGradient(ICanvasResourceCreator rc,
        float cx, float cy, float r, Color top, Color bottom) => new(rc, top, bottom)
        {
            StartPoint = new Vector2(cx, cy - r),
            EndPoint = new Vector2(cx, cy + r),
        };

    private static Color Hex(uint rgb) => Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private static Color Argb(byte a, byte r, byte g, byte b) => Color.FromArgb(a, r, g, b);
}
