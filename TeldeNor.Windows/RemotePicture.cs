using System.Windows;
using System.Windows.Media;
using TeldeNor.Core;

namespace TeldeNor.Windows;

// The remote screen, drawn in the chosen PictureMode and centred; ImageBounds is where it lies.
public sealed class RemotePicture : FrameworkElement
{
    private ImageSource? source;
    private PictureMode mode;

    public RemotePicture() => ClipToBounds = true;

    public ImageSource? Source
    {
        get => source;
        set { source = value; InvalidateVisual(); }
    }

    public PictureMode Mode
    {
        get => mode;
        set { mode = value; InvalidateVisual(); }
    }

    public Rect ImageBounds { get; private set; } = Rect.Empty;

    protected override void OnRender(DrawingContext context)
    {
        context.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (source is not { Width: > 0, Height: > 0 } image || RenderSize.Width <= 0 || RenderSize.Height <= 0)
        {
            ImageBounds = Rect.Empty;
            return;
        }
        double sourceWidth = image is System.Windows.Media.Imaging.BitmapSource bitmap ? bitmap.PixelWidth : image.Width;
        double sourceHeight = image is System.Windows.Media.Imaging.BitmapSource pixels ? pixels.PixelHeight : image.Height;
        var (width, height) = PictureLayout.Measure(mode, RenderSize.Width, RenderSize.Height, sourceWidth, sourceHeight);
        ImageBounds = new Rect((RenderSize.Width - width) / 2, (RenderSize.Height - height) / 2, width, height);
        context.DrawImage(image, ImageBounds);
    }
}
