using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;

namespace GarneTro
{
    /// <summary>
    /// What the setup window shows and does: finds Revit and the WebView2 runtime, copies the
    /// add-ins beside this program (its Payload folder) into the install folder and writes one
    /// manifest per supported Revit version.
    /// </summary>
    internal static class InstallerLogic
    {
        private static readonly string[] SupportedVersions = { "2025", "2027" };
        private const string ManifestName = "Zalvefen.addin";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string WebView2ClientKey = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// Each add-in lives in its own Payload subfolder, so their dependencies never overwrite
        /// each other.
        /// </summary>
        private static readonly AddinEntry[] Addins =
        {
            new AddinEntry("MIDP Sheet Manager", "MIDPSheetManager", "MIDP.SheetManager.dll", "MIDP.SheetManager.App", "6b1f0f43-5d0a-4c1e-9d52-2f3a7b1c0a01"),
            new AddinEntry("Material Tag List", "MaterialTagList", "MaterialTagList.dll", "MaterialTagList.App", "6b1f0f43-5d0a-4c1e-9d52-2f3a7b1c0a03"),
            new AddinEntry("Element Selector", "LinkedElementSelector", "LinkedElementSelector.dll", "LinkedElementSelector.App", "6b1f0f43-5d0a-4c1e-9d52-2f3a7b1c0a04"),
        };

        public static string InstallDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalvefen"); }
        }

        public static bool IsRevitInstalled
        {
            get { return !string.IsNullOrEmpty(RevitDirectory); }
        }

        /// <summary>
        /// The install folder that Revit's own installer recorded under the uninstall key, newest
        /// supported version first; null when none is found.
        /// </summary>
        public static string RevitDirectory
        {
            get
            {
                foreach (var version in SupportedVersions.Reverse())
                {
                    var location = FindRevitLocation(version);
                    if (!string.IsNullOrEmpty(location))
                    {
                        return location;
                    }
                }

                return null;
            }
        }

        public static bool IsWebView2Installed
        {
            get { return !string.IsNullOrEmpty(WebView2Version); }
        }

        /// <summary>
        /// The Evergreen runtime's "pv" value, machine-wide (64 and 32 bit views) or per user; an
        /// empty or all-zero version counts as not installed.
        /// </summary>
        public static string WebView2Version
        {
            get
            {
                var candidates = new[]
                {
                    Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\" + WebView2ClientKey),
                    Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\" + WebView2ClientKey),
                    Tuple.Create(RegistryHive.CurrentUser, @"Software\" + WebView2ClientKey),
                };
                foreach (var candidate in candidates)
                {
                    var version = ReadRegistryString(candidate.Item1, candidate.Item2, "pv");
                    if (!string.IsNullOrWhiteSpace(version) && version != "0.0.0.0")
                    {
                        return version;
                    }
                }

                return null;
            }
        }

        public static bool IsInstalled
        {
            get { return SupportedVersions.Any(version => File.Exists(Path.Combine(GetAddinsFolder(version), ManifestName))); }
        }

        public static bool HasLegacyAddins
        {
            get { return FindLegacyManifests().Any(); }
        }

        public static bool IsRevitRunning
        {
            get
            {
                try
                {
                    return Process.GetProcessesByName("Revit").Length > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Copies the payload and writes the manifests; running it again over an install repairs
        /// it, because every file is overwritten.
        /// </summary>
        public static void Install(Action<string> log)
        {
            var payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Payload");
            if (!Directory.Exists(payload))
            {
                throw new DirectoryNotFoundException("The add-in files were not found beside the setup program: " + payload);
            }

            foreach (var legacy in FindLegacyManifests().ToList())
            {
                File.Delete(legacy);
                log("Removed old add-in manifest " + legacy);
            }

            foreach (var addin in Addins)
            {
                var source = Path.Combine(payload, addin.Folder);
                if (!File.Exists(Path.Combine(source, addin.AssemblyFile)))
                {
                    throw new FileNotFoundException("The setup files are incomplete: " + addin.AssemblyFile + " is missing.");
                }

                CopyDirectory(source, Path.Combine(InstallDirectory, addin.Folder));
                log("Copied " + addin.Name + " to " + Path.Combine(InstallDirectory, addin.Folder));
            }

            foreach (var version in SupportedVersions)
            {
                var folder = GetAddinsFolder(version);
                Directory.CreateDirectory(folder);
                var manifest = Path.Combine(folder, ManifestName);
                BuildManifest().Save(manifest);
                log("Wrote the Revit " + version + " manifest " + manifest);
            }
        }

        public static void Uninstall(Action<string> log)
        {
            foreach (var version in SupportedVersions)
            {
                var manifest = Path.Combine(GetAddinsFolder(version), ManifestName);
                if (File.Exists(manifest))
                {
                    File.Delete(manifest);
                    log("Removed the Revit " + version + " manifest " + manifest);
                }
            }

            if (Directory.Exists(InstallDirectory))
            {
                Directory.Delete(InstallDirectory, true);
                log("Removed " + InstallDirectory);
            }
        }

        private static string GetAddinsFolder(string version)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", version);
        }

        private static XDocument BuildManifest()
        {
            var root = new XElement("RevitAddIns");
            foreach (var addin in Addins)
            {
                root.Add(new XElement("AddIn",
                    new XAttribute("Type", "Application"),
                    new XElement("Name", addin.Name),
                    new XElement("Assembly", Path.Combine(InstallDirectory, addin.Folder, addin.AssemblyFile)),
                    new XElement("FullClassName", addin.ApplicationClass),
                    new XElement("ClientId", addin.ClientId),
                    new XElement("VendorId", "Zalvefen"),
                    new XElement("VendorDescription", "Zalvefen")));
            }

            return new XDocument(root);
        }

        /// <summary>
        /// Manifests other than Install's own that load one of these add-in assemblies, from any
        /// folder; an unreadable manifest is left alone.
        /// </summary>
        private static IEnumerable<string> FindLegacyManifests()
        {
            foreach (var version in SupportedVersions)
            {
                var folder = GetAddinsFolder(version);
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                foreach (var manifest in Directory.GetFiles(folder, "*.addin"))
                {
                    if (string.Equals(Path.GetFileName(manifest), ManifestName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    List<string> assemblies;
                    try
                    {
                        assemblies = XDocument.Load(manifest).Descendants("Assembly")
                            .Select(element => Path.GetFileName(element.Value.Trim().Replace('\\', '/')))
                            .ToList();
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    if (assemblies.Any(file => Addins.Any(addin => string.Equals(file, addin.AssemblyFile, StringComparison.OrdinalIgnoreCase))))
                    {
                        yield return manifest;
                    }
                }
            }
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }

            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        private static string FindRevitLocation(string version)
        {
            try
            {
                using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var uninstall = hive.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null)
                    {
                        return null;
                    }

                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var product = uninstall.OpenSubKey(name))
                        {
                            var displayName = product?.GetValue("DisplayName") as string;
                            var location = product?.GetValue("InstallLocation") as string;
                            if ((string.Equals(displayName, "Revit " + version, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(displayName, "Autodesk Revit " + version, StringComparison.OrdinalIgnoreCase))
                                && !string.IsNullOrWhiteSpace(location))
                            {
                                return location;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable registry means Revit is not found.
            }

            return null;
        }

        private static string ReadRegistryString(RegistryHive hive, string path, string name)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = root.OpenSubKey(path))
                {
                    return key?.GetValue(name) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private sealed class AddinEntry
        {
            public AddinEntry(string name, string folder, string assemblyFile, string applicationClass, string clientId)
            {
                Name = name;
                Folder = folder;
                AssemblyFile = assemblyFile;
                ApplicationClass = applicationClass;
                ClientId = clientId;
            }

            public string Name { get; }
            public string Folder { get; }
            public string AssemblyFile { get; }
            public string ApplicationClass { get; }
            public string ClientId { get; }
        }
    }
}
