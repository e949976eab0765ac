// Stand-in for WPF's PresentationCore (Mono has none): the four imaging members the ribbon code calls; an image keeps only its pixel size.

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public BitmapSource(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }
    }

    public class BitmapSizeOptions
    {
        public static BitmapSizeOptions FromEmptyOptions()
        {
            return new BitmapSizeOptions();
        }
    }
}

namespace System.Windows.Interop
{
    public static class Imaging
    {
        /// <summary>
        /// Ignores palette, sourceRect and sizeOptions and keeps only the bitmap's size; WPF copies
        /// the pixels and crops to sourceRect.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource CreateBitmapSourceFromHBitmap(IntPtr bitmap, IntPtr palette, Int32Rect sourceRect, System.Windows.Media.Imaging.BitmapSizeOptions sizeOptions)
        {
            using (System.Drawing.Image image = System.Drawing.Image.FromHbitmap(bitmap))
            {
                return new System.Windows.Media.Imaging.BitmapSource(image.Width, image.Height);
            }
        }
    }
}
