/*
 * Loads the add-in's icon, logo and ribbon images from resources embedded in this assembly,
 * choosing each by its manifest resource name. Each loader returns null when the resource is
 * missing or any exception occurs, so callers must check for null. Ribbon images come back as
 * frozen WPF bitmaps, and the logo comes back as a GDI+ bitmap copied away from its stream.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace LinkedElementSelector
{
    internal static class ResourceImages
    {
        private const string IconResource = "LinkedElementSelector.Resources.Zalvefen.ico";
        private const string LogoResource = "LinkedElementSelector.Resources.Zalvefen-128.png";
        private const string SmallResource = "LinkedElementSelector.Resources.Zalvefen-16.png";
        private const string LargeResource = "LinkedElementSelector.Resources.Zalvefen-32.png";

        public static Icon LoadIcon()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconResource))
                {
                    if (stream == null) return null;
                    return new Icon(stream);
                }
            }
            catch { return null; }
        }

        public static Bitmap LoadLogo()
        {
            return LoadBitmap(LogoResource);
        }

        public static BitmapImage LoadRibbonImage(bool large)
        {
            string resource = large ? LargeResource : SmallResource;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = stream;
                    // OnLoad decodes the whole image during EndInit, so the image stays usable
                    // after the using block disposes the stream.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    // Freezing makes the image read-only and lets threads other than the one that
                    // created it use it.
                    image.Freeze();
                    return image;
                }
            }
            catch { return null; }
        }

        private static Bitmap LoadBitmap(string resource)
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream == null) return null;
                    using (Image image = Image.FromStream(stream))
                    {
                        // Image.FromStream needs its stream to stay open for as long as the image
                        // lives; copying into a new Bitmap frees the result from the stream
                        // disposed here.
                        return new Bitmap(image);
                    }
                }
            }
            catch { return null; }
        }
    }
}
