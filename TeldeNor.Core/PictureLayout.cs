/*
 * Computes an image's drawn size inside a box: Stretch takes the box size, while other modes scale
 * the source by a single factor.
 */
namespace TeldeNor.Core;

public enum PictureMode { Fit, Fill, Stretch, Pixels }

public static class PictureLayout
{
    // The width and height an image takes when you draw it in this mode.
    public static (double Width, double Height) Measure(
        PictureMode mode, double width, double height, double sourceWidth, double sourceHeight) =>
        mode == PictureMode.Stretch ? (width, height) :
        Scale(mode == PictureMode.Fill
            ? Math.Max(width / sourceWidth, height / sourceHeight)
            : mode == PictureMode.Pixels ? 1.0
            : Math.Min(width / sourceWidth, height / sourceHeight),
            sourceWidth, sourceHeight);

    /// <summary>
    /// One factor for both sides keeps the aspect ratio; Fit in a 200x100 box with a 400x100 source
    /// gives 200x50.
    /// </summary>
    static (double, double) Scale(double k, double sourceWidth, double sourceHeight) =>
        (sourceWidth * k, sourceHeight * k);
}
