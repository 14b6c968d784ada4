/*
 * Reads the embedded HTML interface as UTF-8 and replaces every __LOGO_DATA_URI__ placeholder with
 * the logo data URI. It throws if the page resource is absent, and if the logo cannot be read, the
 * placeholder becomes an empty string.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MaterialTagList
{
    internal static class ViewHtml
    {
        private const string HtmlResource = "MaterialTagList.Resources.index.html";

        public static string Load()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(HtmlResource))
            {
                if (stream == null)
                    throw new FileNotFoundException("The embedded HTML interface could not be found.");

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd()
                        .Replace("__LOGO_DATA_URI__", ResourceImages.GetLogoDataUri());
                }
            }
        }
    }
}
