/*
 * Maps a window width in device-independent pixels to a UI scale factor and a form factor, using
 * fixed breakpoints.
 */
namespace DaldeVia.App.Views;

public static class AppLayout
{
    public static double ScaleFor(double widthDp) => widthDp switch
    {
        < 600 => 1,
        < 1025 => 1.1,
        < 1441 => 1.2,
        _ => 1.5,
    };

    public static FormFactor FormFor(double widthDp) => widthDp switch
    {
        < 600 => FormFactor.Compact,
        < 840 => FormFactor.Medium,
        _ => FormFactor.Expanded,
    };
}
