/*
 * Tests the add-in installer against a throwaway profile folder, which each test creates and
 * points XDG_CONFIG_HOME at, so InstallerLogic resolves its install folder and the per-version
 * Revit add-in folders beneath it. Each test starts from an empty profile because xUnit builds a
 * new instance of the class for every test, and Dispose clears the variable and deletes the
 * folder. The tests cover the status flags, installing, uninstalling, removing old manifests and
 * repairing an install. The last test writes under the current user's registry to check WebView2
 * detection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace GarneTro.Tests
{
    /// <summary>
    /// Each test runs on a scratch profile: application data points at a new folder.
    /// </summary>
    public sealed class InstallerLogicTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test instance gets a folder
        /// name no other instance uses.
        /// </summary>
        private readonly string _profile = Path.Combine(Path.GetTempPath(), "garnetro-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _log = new List<string>();

        public InstallerLogicTests()
        {
            Directory.CreateDirectory(_profile);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _profile);
        }

        public void Dispose()
        {
            // The variable is cleared before the folder is deleted, so nothing run later in the
            // process resolves paths into a folder that no longer exists.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(_profile, true);
        }

        /// <summary>
        /// Builds the folder where Revit of the given version looks for .addin manifests, for
        /// example &lt;profile&gt;/Autodesk/Revit/Addins/2027.
        /// </summary>
        private string Addins(string version) => Path.Combine(_profile, "Autodesk", "Revit", "Addins", version);

        [Fact]
        public void StatusOfANewProfileShowsNothingInstalled()
        {
            Assert.False(InstallerLogic.IsInstalled);
            Assert.False(InstallerLogic.HasLegacyAddins);
            Assert.False(InstallerLogic.IsRevitInstalled);
            Assert.False(InstallerLogic.IsRevitRunning);
            Assert.Equal(Path.Combine(_profile, "Zalvefen"), InstallerLogic.InstallDirectory);
        }

        [Fact]
        public void InstallCopiesTheAddinsAndWritesAManifestPerVersion()
        {
            // _log.Add serves as the progress callback, so each line the installer reports can be
            // checked afterwards.
            InstallerLogic.Install(_log.Add);

            Assert.True(InstallerLogic.IsInstalled);
            foreach (var version in new[] { "2025", "2027" })
            {
                // Each manifest must list the three add-ins in this order, and every Assembly path
                // in it must point to a file that was copied.
                var addins = XDocument.Load(Path.Combine(Addins(version), "Zalvefen.addin")).Descendants("AddIn").ToList();
                Assert.Equal(
                    new[] { "MIDP.SheetManager.App", "MaterialTagList.App", "LinkedElementSelector.App" },
                    addins.Select(addin => addin.Element("FullClassName").Value));
                Assert.All(addins, addin => Assert.True(File.Exists(addin.Element("Assembly").Value)));
            }
            Assert.True(File.Exists(Path.Combine(InstallerLogic.InstallDirectory, "MaterialTagList", "runtimes", "win-x64", "native", "WebView2Loader.dll")));
            Assert.Contains(_log, line => line.StartsWith("Wrote the Revit 2027 manifest"));
        }

        [Fact]
        public void UninstallRemovesTheManifestsAndTheInstallFolder()
        {
            InstallerLogic.Install(_log.Add);
            InstallerLogic.Uninstall(_log.Add);

            Assert.False(InstallerLogic.IsInstalled);
            Assert.False(Directory.Exists(InstallerLogic.InstallDirectory));
            Assert.False(File.Exists(Path.Combine(Addins("2025"), "Zalvefen.addin")));
            Assert.Contains(_log, line => line.StartsWith("Removed " + InstallerLogic.InstallDirectory));
        }

        [Fact]
        public void InstallRemovesOldManifestsOfTheseAddinsOnly()
        {
            // Both manifests are named other than Zalvefen.addin. Only the one whose Assembly path
            // names an assembly of these add-ins is expected to be removed, so the choice depends
            // on what a manifest contains and not on its file name.
            Directory.CreateDirectory(Addins("2025"));
            var old = Path.Combine(Addins("2025"), "ElementSelector.addin");
            var other = Path.Combine(Addins("2025"), "Other.addin");
            File.WriteAllText(old, @"<RevitAddIns><AddIn Type=""Application""><Assembly>C:\Old\LinkedElementSelector.dll</Assembly></AddIn></RevitAddIns>");
            File.WriteAllText(other, @"<RevitAddIns><AddIn Type=""Application""><Assembly>C:\Other\Other.dll</Assembly></AddIn></RevitAddIns>");
            Assert.True(InstallerLogic.HasLegacyAddins);

            InstallerLogic.Install(_log.Add);

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(other));
            Assert.False(InstallerLogic.HasLegacyAddins);
            Assert.Contains("Removed old add-in manifest " + old, _log);
        }

        [Fact]
        public void InstallingAgainRepairsAnInstall()
        {
            InstallerLogic.Install(_log.Add);
            var assembly = Path.Combine(InstallerLogic.InstallDirectory, "LinkedElementSelector", "LinkedElementSelector.dll");
            // Deleting a copied assembly and emptying the 2027 manifest leaves a broken install; a
            // second Install must restore the file and write all three AddIn entries again.
            File.Delete(assembly);
            File.WriteAllText(Path.Combine(Addins("2027"), "Zalvefen.addin"), "<RevitAddIns />");

            InstallerLogic.Install(_log.Add);

            Assert.True(File.Exists(assembly));
            Assert.Equal(3, XDocument.Load(Path.Combine(Addins("2027"), "Zalvefen.addin")).Descendants("AddIn").Count());
        }

        [Fact]
        public void WebView2IsFoundWhenItsInstallerRecordedAVersion()
        {
            const string key = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            try
            {
                using (var client = Registry.CurrentUser.CreateSubKey(key)) client.SetValue("pv", "0.0.0.0");
                Assert.False(InstallerLogic.IsWebView2Installed);

                using (var client = Registry.CurrentUser.CreateSubKey(key)) client.SetValue("pv", "131.0.2903.70");
                Assert.True(InstallerLogic.IsWebView2Installed);
                Assert.Equal("131.0.2903.70", InstallerLogic.WebView2Version);
            }
            finally
            {
                // The false argument keeps DeleteSubKeyTree from throwing when the key is already
                // gone.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\EdgeUpdate", false);
            }
        }
    }
}
