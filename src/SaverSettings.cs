/*
 * Holds the saver's options with their defaults and stores them as indented JSON in
 * MatrixSaverSettings.json under the roaming ApplicationData folder. Load and Save both swallow
 * errors. Load falls back to a fresh default object, and Save discards the failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MatrixSaver
{
    public class SaverSettings
    {
        /// <summary>
        /// MatrixColumn reads ScrollSpeed and Variability as percentages; with the defaults of 70
        /// and 80, speeds range from 7.04 to 32.64 units per frame.
        /// </summary>
        public int ScrollSpeed { get; set; } = 70;
        public int Variability { get; set; } = 80;
        public int Density { get; set; } = 70;
        public System.Windows.Media.Color PrimaryColor { get; set; } = System.Windows.Media.Colors.Lime;
        public System.Windows.Media.Color HighlightColor { get; set; } = System.Windows.Media.Color.FromRgb(200, 255, 200);
        public bool BoldCharacters { get; set; } = true;
        public bool RandomColors { get; set; } = false;
        public int FontSize { get; set; } = 14;
        public bool GlowEffect { get; set; } = true;
        public bool UseKatakana { get; set; } = true;
        public bool UseExtendedCharacters { get; set; } = false;
        public bool MirrorMode { get; set; } = false;
        public bool ShowClock { get; set; } = false;
        public bool EasterEggs { get; set; } = true;
        public string ThemePreset { get; set; } = "Classic Green";
        public bool ShowTitle { get; set; } = false;

        /// <summary>
        /// Recomputed on each access and shared by Load and Save.
        /// </summary>
        private static string Path =>
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MatrixSaverSettings.json";

        public static SaverSettings Load()
        {
            // A missing file, a JSON null, or any read or parse error all yield the defaults, so
            // callers always get an object.
            if (!File.Exists(Path)) return new SaverSettings();

            try
            {
                string json = File.ReadAllText(Path);
                return JsonSerializer.Deserialize<SaverSettings>(json) ?? new SaverSettings();
            }
            catch
            {
                return new SaverSettings();
            }
        }

        public void Save()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(Path, json);
            }
            catch { }
        }
    }
}
