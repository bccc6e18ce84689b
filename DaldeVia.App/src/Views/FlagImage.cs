using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;

namespace DaldeVia.App.Views;

/// <summary>
/// Country flag image — the flag rendered aspect-fill and desaturated.
/// A UserControl whose CanvasControl draws the cropped, desaturated flag.
///
/// Source PNGs come from fonttools/region-flags, downloaded at runtime and cached per code.
///   CountryCode (string) · Saturation (double, 0..1, default 0.2).
/// </summary>
public sealed class FlagImage : UserControl
{
    private const string FlagBaseUrl =
        "https://raw.githubusercontent.com/fonttools/region-flags/" +
        "0f2ae1a950b35d406635cd5d0e3c1b1c837937c3/png/";

    /// <summary>
    /// One client and one cache serve every flag in the process. Entries are never removed, and
    /// they are keyed by upper-cased code, so "us" and "US" share one download.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    private static readonly ConcurrentDictionary<string, byte[]> Cache = new ConcurrentDictionary<string, byte[]>();

    /// <summary>
    /// The callback runs only when the value changes, and the default "" loads nothing.
    /// </summary>
    public static readonly DependencyProperty CountryCodeProperty = DependencyProperty.Register(
        nameof(CountryCode), typeof(string), typeof(FlagImage),
        new PropertyMetadata("", (d, _) => ((FlagImage)d).LoadAsync()));

    /// <summary>
    /// A saturation change only redraws; nothing is reloaded.
    /// </summary>
    public static readonly DependencyProperty SaturationProperty = DependencyProperty.Register(
        nameof(Saturation), typeof(double), typeof(FlagImage),
        new PropertyMetadata(0.2, (d, _) => ((FlagImage)d)._canvas.Invalidate()));

    private readonly CanvasControl _canvas = new CanvasControl();
    private CanvasBitmap? _bmp;
    private byte[]? _bytes;

    public FlagImage()
    {
        _canvas.Draw += OnDraw;
        _canvas.CreateResources += OnCreateResources;
        Content = _canvas;
    }

    /// <summary>Two-letter region code (e.g. "US", "DE").</summary>
    public string CountryCode
    {
        get => (string)GetValue(CountryCodeProperty);
        set => SetValue(CountryCodeProperty, value);
    }

    /// <summary>Saturation 0..1 (default 0.2).</summary>
    public double Saturation
    {
        get => (double)GetValue(SaturationProperty);
        set => SetValue(SaturationProperty, value);
    }

    private void OnCreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args)
    {
        // A bitmap belongs to a device, so a new device needs it rebuilt from the kept bytes.
        // TrackAsyncAction holds drawing back until that finishes.
        _bmp = null;  // device lost / recreated → rebuild from the cached bytes
        if (_bytes is not null)
            args.TrackAsyncAction(BuildBitmapAsync(sender, _bytes).AsAsyncAction());
    }

    private async Task LoadAsync()
    {
        var code = (CountryCode ?? "").ToUpperInvariant();
        // An empty code keeps whatever flag was shown before.
        if (code.Length == 0) return;
        try
        {
            // Two controls asking for the same uncached code can both download it, and the later
            // write wins. A failed download caches nothing, so the code is fetched again the next
            // time it is set.
            if (!Cache.TryGetValue(code, out var bytes))
            {
                bytes = await Http.GetByteArrayAsync(FlagBaseUrl + code + ".png");
                Cache[code] = bytes;
                // This check follows only a download. A cache hit has no await before it, so it
                // cannot be stale.
                if (code != (CountryCode ?? "").ToUpperInvariant()) return; // a newer code took over meanwhile
            }
            _bytes = bytes;
            _bmp = null;
            // Before the canvas is ready, Invalidate is enough; OnCreateResources then builds the
            // bitmap from _bytes.
            if (_canvas.ReadyToDraw) await BuildBitmapAsync(_canvas, bytes);
            else _canvas.Invalidate();
        }
        catch { /* fallback fill remains */ }
    }

    private async Task BuildBitmapAsync(CanvasControl sender, byte[] bytes)
    {
        try
        {
            using var ms = new InMemoryRandomAccessStream();
            await ms.WriteAsync(bytes.AsBuffer());
            ms.Seek(0);
            var bmp = await CanvasBitmap.LoadAsync(sender, ms);
            // Reference comparison: a cached code yields the same array every time, so only a
            // different flag's bytes fail the check.
            if (bytes != _bytes) return; // a newer flag took over while this one loaded
            _bmp = bmp;
            sender.Invalidate();
        }
        catch { /* fallback fill remains */ }
    }

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.Size.Width, h = (float)sender.Size.Height;
        // A zero-sized canvas has no aspect to crop to.
        if (w <= 0 || h <= 0) return;
        if (_bmp is null)
        {
            // Loading fallback: translucent white fill.
            ds.FillRectangle(0, 0, w, h, Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
            return;
        }

        // Aspect-fill: an off-screen layer (CommandList) renders the cropped flag into the
        // destination rect; the desaturation effect then samples that layer.
        float srcW = (float)_bmp.Size.Width, srcH = (float)_bmp.Size.Height;
        float dstAspect = w / h;
        // Aspect-fill source rect from the natural bitmap.
        float naturalSrcX, naturalSrcY, naturalSrcW, naturalSrcH;
        // If the source is wider than the box, the sides are trimmed; otherwise the top and bottom
        // are. A 300×200 bitmap into a 100×100 box crops to 200×200 starting at x = 50.
        if (srcW / srcH > dstAspect)
        {
            naturalSrcH = srcH; naturalSrcW = srcH * dstAspect;
            naturalSrcX = (srcW - naturalSrcW) / 2F; naturalSrcY = 0;
        }
        else
        {
            naturalSrcW = srcW; naturalSrcH = srcW / dstAspect;
            naturalSrcX = 0; naturalSrcY = (srcH - naturalSrcH) / 2F;
        }

        var srcRect = new Rect(naturalSrcX, naturalSrcY, naturalSrcW, naturalSrcH);
        // The effect needs an image source, so the crop is drawn into a command list first. Both
        // are disposed after the draw.
        using (var layer = new CanvasCommandList(sender.Device))
        {
            using (var ls = layer.CreateDrawingSession())
            {
                ls.DrawImage(_bmp, new Rect(0, 0, w, h), srcRect);
            }
            using var effect = new SaturationEffect
            {
                Source = layer,
                Saturation = (float)Saturation,
            };
            ds.DrawImage(effect);
        }
    }
}
