namespace MIDP.SheetManager.Services
{
    using System;
    using System.IO;
    using System.Reflection;
    using Autodesk.Revit.UI;

    /// <summary>
    /// Attaches the HTML documentation from the Install folder to a ribbon item.
    /// </summary>
    internal static class HelpService
    {
        /// <summary>
        /// The extension website, shown when no local documentation is installed.
        /// </summary>
        internal const string WebsiteUrl = "https://zalvefen.example";

        private const string HelpFileName = "Zalvefen.html";

        /// <summary>
        /// Points the Revit help command for a ribbon item at the local
        /// documentation, falling back to the website when no local file exists.
        /// </summary>
        internal static void Attach(RibbonItem? item, string topic)
        {
            if (item is null)
            {
                return;
            }

            // An empty URL means there is neither a local help file nor a website, so the item
            // keeps its default help.
            var url = GetHelpUrl(topic);
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // Any failure to set contextual help is ignored so that building the ribbon is not
            // interrupted.
            try
            {
                item.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, url));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The <c>file://</c> URL of the local help page with an optional
        /// heading anchor, the website URL when no local file exists, or an
        /// empty string when neither is configured.
        /// </summary>
        internal static string GetHelpUrl(string topic)
        {
            var helpFile = FindHelpFile();
            if (helpFile is not null)
            {
                // The local path becomes a file URL and the topic becomes a heading anchor, for
                // example the help file path plus "#import" for the topic "import".
                return new Uri(helpFile).AbsoluteUri +
                       (string.IsNullOrEmpty(topic) ? string.Empty : "#" + topic);
            }

            return string.IsNullOrEmpty(WebsiteUrl)
                ? string.Empty
                : WebsiteUrl + (string.IsNullOrEmpty(topic) ? string.Empty : "#" + topic);
        }

        private static string? FindHelpFile()
        {
            try
            {
                var location = Assembly.GetExecutingAssembly().Location;
                var directory = Path.GetDirectoryName(location) ?? string.Empty;
                if (directory.Length == 0)
                {
                    return null;
                }

                // The candidates are checked in order: a Help folder beside the assembly, a Help
                // folder one level up, then the assembly folder itself; the first existing file
                // wins.
                var candidates = new[]
                {
                    Path.Combine(directory, "Help", HelpFileName),
                    Path.Combine(directory, "..", "Help", HelpFileName),
                    Path.Combine(directory, HelpFileName),
                };

                foreach (var candidate in candidates)
                {
                    var path = Path.GetFullPath(candidate);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
