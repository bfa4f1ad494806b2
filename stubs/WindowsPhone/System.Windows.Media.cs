// Stand-in for Silverlight for Windows Phone's media types and the Windows Phone SDK's SaveJpeg. There is no
// renderer here: a bitmap keeps the texts rendered onto it, and SaveJpeg writes them into a placeholder JPEG file.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Controls;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public class Brush { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public class Transform { }

    public class TranslateTransform : Transform { }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Media.Brush Fill { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public class WriteableBitmap
    {
        internal readonly List<string> Texts = new List<string>();

        public WriteableBitmap(int pixelWidth, int pixelHeight) { }

        public void Render(UIElement element, Transform transform)
        {
            if (element is TextBlock block)
            {
                Texts.Add(block.Text);
            }
            foreach (FrameworkElement child in ((FrameworkElement)element).Logical)
            {
                Render(child, transform);
            }
        }

        public void Invalidate() { }
    }

    public static class Extensions
    {
        // Start of image, one comment segment holding the rendered texts, end of image
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            byte[] comment = Encoding.UTF8.GetBytes(string.Join("\n", bitmap.Texts));
            targetStream.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, (byte)((comment.Length + 2) >> 8), (byte)(comment.Length + 2) });
            targetStream.Write(comment);
            targetStream.Write(new byte[] { 0xFF, 0xD9 });
        }
    }
}
