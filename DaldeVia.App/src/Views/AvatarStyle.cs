/*
 * Builds a diagonal two-colour gradient brush for an avatar by hashing the name into a five-entry
 * palette.
 */
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using Windows.Foundation;
using Windows.UI;

namespace DaldeVia.App.Views;

// Deterministic gradient for a user avatar, keyed by the display name, so the same name
// gives the same gradient everywhere.
public static class AvatarStyle
{
    private static readonly (uint Start, uint End)[] Gradients =
    {
        (0x667EEA, 0x764BA2), (0xF093FB, 0xF5576C), (0x43E97B, 0x38F9D7),
        (0x4FACFE, 0x00F2FE), (0xFA709A, 0xFEE140),
    };

    public static LinearGradientBrush Color(string? name)
    {
        // A null or empty name gets a faint white gradient instead of a palette entry.
        if (string.IsNullOrEmpty(name))
            return Linear(Windows.UI.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF), Windows.UI.Color.FromArgb(0x0C, 0xFF, 0xFF, 0xFF));

        // The hash is widened to long before Math.Abs, so int.MinValue cannot overflow. For
        // example, "Ab" hashes to 31*65+98 = 2113, and 2113 % 5 = 3 selects the fourth pair.
        int index = (int)(Math.Abs((long)KotlinHash(name)) % Gradients.Length);
        var (start, end) = Gradients[index];
        return Linear(Hex(start), Hex(end));
    }

    // Mirrors Kotlin's String.hashCode (32-bit, wrapping).
    private static int KotlinHash(string s) => s.Aggregate(0, (hash, c) => unchecked((31 * hash) + c));

    private static LinearGradientBrush Linear(Windows.UI.Color a, Windows.UI.Color b) => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(1, 1),
        GradientStops = { new GradientStop { Color = a, Offset = 0 }, new GradientStop { Color = b, Offset = 1 } },
    };

    /// <summary>
    /// Shifts pull the red, green and blue bytes from a 0xRRGGBB value, and alpha is always fully
    /// opaque.
    /// </summary>
    private static Windows.UI.Color Hex(uint rgb) =>
        Windows.UI.Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}
