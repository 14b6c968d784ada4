using System;
using System.IO;
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace MaterialTagList
{
    internal static class WebView2Native
    {
        private static bool _loaded;

        /// <summary>
        /// Revit looks for native DLLs in its own folder, not the add-in's, so WebView2 is pointed
        /// at the loader shipped beside this assembly. Runs once; a missing loader throws.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded)
                return;

            var folder = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                "runtimes",
                Environment.Is64BitProcess ? "win-x64" : "win-x86",
                "native");
            if (!File.Exists(Path.Combine(folder, "WebView2Loader.dll")))
                throw new FileNotFoundException("The WebView2 loader was not found beside the add-in.", Path.Combine(folder, "WebView2Loader.dll"));

            CoreWebView2Environment.SetLoaderDllFolderPath(folder);
            _loaded = true;
        }
    }
}
