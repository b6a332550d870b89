using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using TeldeNor.Core;
using Screen = System.Windows.Forms.Screen;

namespace TeldeNor.Windows;

// The host's screen as an image: no longer than the tuning's long edge, JPEG, or PNG when lossless.
internal static class ScreenCapture
{
    internal static byte[] Capture(Quality quality) => CaptureTuned(Screen.PrimaryScreen!.Bounds, quality switch
    {
        Quality.Fast => new VideoTuning(20, false),
        Quality.Sharp => new VideoTuning(100, true),
        _ => VideoTuning.Default
    });

    internal static byte[] CaptureTuned(Rectangle bounds, VideoTuning tuning)
    {
        using var screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(screen))
            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        double scale = Math.Min(1, tuning.LongEdge / (double)Math.Max(bounds.Width, bounds.Height));
        using Bitmap? scaled = scale < 1
            ? new Bitmap(screen, Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)))
            : null;
        using var output = new MemoryStream();
        if (tuning.Lossless) (scaled ?? screen).Save(output, ImageFormat.Png);
        else
        {
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid);
            using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, tuning.JpegQuality);
            (scaled ?? screen).Save(output, jpeg, parameters);
        }
        return output.ToArray();
    }
}
