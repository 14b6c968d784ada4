/*
 * Reads and writes the preset list and the plugin settings as two JSON files in a folder under the
 * user's application data. Loading never throws: a missing or unreadable file, or a file holding
 * JSON null, gives an empty list or default settings. A preset file that cannot be read is first
 * copied aside. Saving creates the folder when it is needed and overwrites the file. A failed
 * preset save is reported to the caller, while a failed settings save is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LinkedElementSelector
{
    internal static class PresetStore
    {
        private static string Folder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "LinkedElementSelector");
            }
        }

        private static string PresetFile { get { return Path.Combine(Folder, "presets.json"); } }
        private static string SettingsFile { get { return Path.Combine(Folder, "settings.json"); } }

        /// <summary>
        /// Default JsonSerializer settings, so names must match the properties exactly.
        /// </summary>
        private static T Deserialize<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return JsonSerializer.Deserialize<T>(stream);
            }
        }

        private static void Serialize<T>(string path, T value)
        {
            // Without this, the first save fails because the folder does not exist yet.
            Directory.CreateDirectory(Folder);
            // File.Create truncates any existing file, so each save replaces the whole content.
            using (FileStream stream = File.Create(path))
            {
                JsonSerializer.Serialize(stream, value);
            }
        }

        public static List<Preset> LoadPresets()
        {
            try
            {
                if (!File.Exists(PresetFile)) return new List<Preset>();
                // A file that holds only null deserializes to null, which is why the fallback is
                // needed.
                return Deserialize<List<Preset>>(PresetFile) ?? new List<Preset>();
            }
            catch
            {
                // An unreadable file is kept as presets.json.bak, so the next save does not lose it.
                try { File.Copy(PresetFile, PresetFile + ".bak", true); } catch { }
                return new List<Preset>();
            }
        }

        /// <summary>
        /// False when the file could not be written.
        /// </summary>
        public static bool SavePresets(List<Preset> presets)
        {
            try { Serialize(PresetFile, presets); return true; } catch { return false; }
        }

        public static PluginSettings LoadSettings()
        {
            try
            {
                if (!File.Exists(SettingsFile)) return new PluginSettings();
                return Deserialize<PluginSettings>(SettingsFile) ?? new PluginSettings();
            }
            catch { return new PluginSettings(); }
        }

        public static void SaveSettings(PluginSettings settings)
        {
            // Errors are swallowed here, so callers get no sign that the settings were not
            // written.
            try { Serialize(SettingsFile, settings); } catch { }
        }
    }
}
