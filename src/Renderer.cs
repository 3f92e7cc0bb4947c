using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Fenvafen.Launcher
{
    // Pictures of the window's content, for the screenshot run.
    internal static class Renderer
    {
        // The element laid out at size, rendered at 96 × scale dpi and written as PNG.
        public static void Save(FrameworkElement element, Size size, double scale, string path)
        {
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)(size.Width * scale), (int)(size.Height * scale),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(element);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream file = File.Create(path)) encoder.Save(file);
        }
    }
}
