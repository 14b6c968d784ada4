/*
 * Turns the embedded PNG logo into three forms: WPF image sources for the ribbon button, a
 * WinForms window icon, and a base64 data URI for the HTML page. Each method reads the manifest
 * resource afresh. Every public method except LoadLogo catches errors and returns null or an empty
 * string, so a missing or unreadable logo leaves the caller with no image rather than an
 * exception. Both scaled forms fit the logo into a transparent square and centre it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace MaterialTagList
{
    internal static class ResourceImages
    {
        /// <summary>
        /// Manifest resource names are the default namespace plus the folder path joined with dots,
        /// so this must match the project layout exactly.
        /// </summary>
        private const string LogoResource = "MaterialTagList.Resources.MT-Logo-128.png";

        /// <summary>
        /// Returns null when the resource is absent; the caller owns the returned bitmap and must
        /// dispose it.
        /// </summary>
        public static Bitmap LoadLogo()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LogoResource))
            {
                if (stream == null)
                    return null;

                // Copies into a new Bitmap so the result no longer depends on the stream, which
                // GDI+ needs kept open for the life of an image made from it.
                using (var original = Image.FromStream(stream))
                {
                    return new Bitmap(original);
                }
            }
        }

        /// <summary>
        /// Returns a frozen WPF image of size by size pixels with the logo scaled to fit, or null
        /// when the logo is missing or anything fails.
        /// </summary>
        public static System.Windows.Media.ImageSource CreateIcon(int size)
        {
            try
            {
                using (var source = LoadLogo())
                {
                    if (source == null)
                        return null;

                    using (var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.Clear(Color.Transparent);

                        // The smaller ratio keeps the aspect ratio. For example, a 128×96 logo at
                        // size 32 gives scale 0.25 and is drawn 32×24 at left 0, top 4.
                        var scale = Math.Min(size / (float)source.Width, size / (float)source.Height);
                        // Math.Max keeps each side at least one pixel for very thin source images.
                        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
                        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
                        var left = (size - width) / 2;
                        var top = (size - height) / 2;

                        graphics.DrawImage(source, left, top, width, height);

                        using (var memory = new MemoryStream())
                        {
                            bitmap.Save(memory, ImageFormat.Png);
                            memory.Position = 0;

                            var image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad reads the whole stream during EndInit, so the image stays
                            // valid after the MemoryStream is disposed at the end of this block.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = memory;
                            image.EndInit();
                            // Freezing makes the image read-only and usable from threads other
                            // than the one that created it.
                            image.Freeze();
                            return image;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a 64×64 window icon from the logo, or returns null on any failure; the caller
        /// owns the returned Icon.
        /// </summary>
        public static Icon CreateWindowIcon()
        {
            try
            {
                using (var source = LoadLogo())
                {
                    if (source == null)
                        return null;

                    using (var bitmap = new Bitmap(64, 64, PixelFormat.Format32bppArgb))
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.SmoothingMode = SmoothingMode.HighQuality;
                        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        graphics.Clear(Color.Transparent);

                        // Uses the same fit-and-centre rule as CreateIcon with a fixed 64-pixel
                        // square, so a 128×128 logo becomes 64×64 at the origin.
                        var scale = Math.Min(64f / source.Width, 64f / source.Height);
                        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
                        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
                        var left = (64 - width) / 2;
                        var top = (64 - height) / 2;

                        graphics.DrawImage(source, left, top, width, height);

                        // GetHicon allocates an unmanaged handle that Icon.FromHandle does not
                        // take ownership of. The clone is therefore made while the handle lives,
                        // and the handle is freed in finally.
                        var unmanaged = bitmap.GetHicon();
                        try
                        {
                            using (var managed = Icon.FromHandle(unmanaged))
                            {
                                return (Icon)managed.Clone();
                            }
                        }
                        finally
                        {
                            DestroyIcon(unmanaged);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the logo as a PNG data URI for embedding in the page, or an empty string when
        /// the resource is missing or reading fails.
        /// </summary>
        public static string GetLogoDataUri()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LogoResource))
                {
                    if (stream == null)
                        return string.Empty;

                    using (var memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // The resource bytes are embedded as they are, without decoding or
                        // rescaling.
                        return "data:image/png;base64," + Convert.ToBase64String(memory.ToArray());
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Releases the handle created by Bitmap.GetHicon in CreateWindowIcon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);
    }
}
