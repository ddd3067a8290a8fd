/*
 * Shows a settings editor for the screensaver: it loads saved values into the controls, lets the
 * user change them, and writes them back to storage only when Save is clicked. Colour changes from
 * the theme presets and colour dialogs go straight into the working settings object as they
 * happen. Every other control is copied back into that object only in Save_Click. The window can
 * also restore defaults, show version information and open the log file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MatrixSaver
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Working copy of the settings. The colour handlers write into it immediately;
        /// Defaults_Click replaces it with a new instance, and nothing reaches storage until
        /// Save_Click calls Save.
        /// </summary>
        private SaverSettings settings;
        
        public SettingsWindow()
        {
            InitializeComponent();
            // Must run before LoadSettings, which reads every value from this object to fill the
            // controls.
            settings = SaverSettings.Load();
            LoadSettings();
            
            // Force window to top and focus
            this.Topmost = true;
            // Topmost keeps the window above other windows, and Activate plus Focus try to bring
            // it to the foreground so keyboard input lands here.
            this.Activate();
            this.Focus();
        }
        
        /// <summary>
        /// Copies every value from the settings object into its control. It is called once at
        /// startup and again after defaults are restored.
        /// </summary>
        private void LoadSettings()
        {
            // Basic settings
            ScrollSpeedSlider.Value = settings.ScrollSpeed;
            VariabilitySlider.Value = settings.Variability;
            DensitySlider.Value = settings.Density;
            BoldCharactersBox.IsChecked = settings.BoldCharacters;
            ShowTitleBox.IsChecked = settings.ShowTitle;
            ShowClockBox.IsChecked = settings.ShowClock;
            GlowEffectBox.IsChecked = settings.GlowEffect;
            
            // Advanced settings
            FontSizeSlider.Value = settings.FontSize;
            UseKatakanaBox.IsChecked = settings.UseKatakana;
            UseExtendedBox.IsChecked = settings.UseExtendedCharacters;
            MirrorModeBox.IsChecked = settings.MirrorMode;
            EasterEggsBox.IsChecked = settings.EasterEggs;
            
            // Colors
            // The preset handler is detached while the saved preset is selected, so it doesn't
            // overwrite the saved colours and random-colour choice with the preset's.
            ThemePresetBox.SelectionChanged -= ThemePreset_Changed;
            // Maps the saved preset name to a list position, so the indices must match the order
            // of the ComboBox items. Any other string selects index 0; for example "Red Alert"
            // selects 2.
            ThemePresetBox.SelectedIndex = settings.ThemePreset switch
            {
                "Blue Matrix" => 1,
                "Red Alert" => 2,
                "Purple Haze" => 3,
                "Rainbow" => 4,
                "Custom" => 5,
                _ => 0
            };
            // Reattached after the index is set, so only later selections by the user apply preset
            // colours.
            ThemePresetBox.SelectionChanged += ThemePreset_Changed;
            // Set after the preset is selected, so the saved random-colour choice is shown rather
            // than one implied by the preset.
            RandomColorsBox.IsChecked = settings.RandomColors;
            
            PrimaryColorPreview.Fill = new SolidColorBrush(settings.PrimaryColor);
            HighlightColorPreview.Fill = new SolidColorBrush(settings.HighlightColor);
        }
        
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }
        
        private void ThemePreset_Changed(object sender, SelectionChangedEventArgs e)
        {
            // ThemePreset_Changed also fires while InitializeComponent parses the ComboBox and its
            // items, before the named fields below it exist. This guard skips those early calls.
            if (ThemePresetBox == null || PrimaryColorPreview == null) return;

            var item = ThemePresetBox.SelectedItem as ComboBoxItem;
            // Either part is null when nothing is selected. A null preset matches no case, but it
            // still refreshes the previews below, because null is not "Custom".
            string? preset = item?.Content?.ToString();

            switch (preset)
            {
                case "Classic Green":
                    settings.PrimaryColor = Colors.Lime;
                    settings.HighlightColor = Color.FromRgb(200, 255, 200);
                    settings.RandomColors = false;
                    break;
                case "Blue Matrix":
                    settings.PrimaryColor = Color.FromRgb(0, 150, 255);
                    settings.HighlightColor = Color.FromRgb(150, 200, 255);
                    settings.RandomColors = false;
                    break;
                case "Red Alert":
                    settings.PrimaryColor = Color.FromRgb(255, 50, 50);
                    settings.HighlightColor = Color.FromRgb(255, 150, 150);
                    settings.RandomColors = false;
                    break;
                case "Purple Haze":
                    settings.PrimaryColor = Color.FromRgb(150, 50, 255);
                    settings.HighlightColor = Color.FromRgb(200, 150, 255);
                    settings.RandomColors = false;
                    break;
                // Rainbow changes only the random flag, so the previews keep whatever colours were
                // set before.
                case "Rainbow":
                    settings.RandomColors = true;
                    break;
                case "Custom":
                    // Do nothing, let user pick
                    break;
            }

            // Update UI
            if (preset != "Custom")
            {
                // Custom skips this refresh, so the previews and the random checkbox keep their
                // current state for the user to edit.
                PrimaryColorPreview.Fill = new SolidColorBrush(settings.PrimaryColor);
                HighlightColorPreview.Fill = new SolidColorBrush(settings.HighlightColor);
                RandomColorsBox.IsChecked = settings.RandomColors;
            }
        }
        
        private void SelectPrimaryColor_Click(object sender, RoutedEventArgs e)
        {
            // Windows Forms colour picker. Its colour is a System.Drawing.Color, so the WPF colour
            // is copied across one channel at a time, alpha included.
            var colorDialog = new System.Windows.Forms.ColorDialog();
            colorDialog.Color = System.Drawing.Color.FromArgb(
                settings.PrimaryColor.A,
                settings.PrimaryColor.R,
                settings.PrimaryColor.G,
                settings.PrimaryColor.B);
            
            // Only OK applies the choice; cancelling leaves the settings and the preview
            // unchanged.
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var color = System.Windows.Media.Color.FromArgb(
                    colorDialog.Color.A,
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B);
                
                // Stored in the working copy only; it is persisted when Save_Click runs.
                settings.PrimaryColor = color;
                PrimaryColorPreview.Fill = new SolidColorBrush(color);
            }
        }
        
        private void SelectHighlightColor_Click(object sender, RoutedEventArgs e)
        {
            // Same conversion and OK-only update as the primary colour, applied to the highlight
            // colour.
            var colorDialog = new System.Windows.Forms.ColorDialog();
            colorDialog.Color = System.Drawing.Color.FromArgb(
                settings.HighlightColor.A,
                settings.HighlightColor.R,
                settings.HighlightColor.G,
                settings.HighlightColor.B);
            
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var color = System.Windows.Media.Color.FromArgb(
                    colorDialog.Color.A,
                    colorDialog.Color.R,
                    colorDialog.Color.G,
                    colorDialog.Color.B);
                
                settings.HighlightColor = color;
                HighlightColorPreview.Fill = new SolidColorBrush(color);
            }
        }
        
        private void Defaults_Click(object sender, RoutedEventArgs e)
        {
            // Takes the values SaverSettings starts with. Because LoadSettings detaches the preset
            // handler, the default colours are shown as they are, and they are saved only if Save
            // is clicked.
            settings = new SaverSettings();
            LoadSettings();
        }
        
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Basic settings
            settings.ScrollSpeed = (int)ScrollSpeedSlider.Value;
            settings.Variability = (int)VariabilitySlider.Value;
            settings.Density = (int)DensitySlider.Value;
            // IsChecked is a nullable bool; an indeterminate checkbox (null) is saved as false.
            settings.BoldCharacters = BoldCharactersBox.IsChecked ?? false;
            settings.ShowTitle = ShowTitleBox.IsChecked ?? false;
            settings.ShowClock = ShowClockBox.IsChecked ?? false;
            settings.GlowEffect = GlowEffectBox.IsChecked ?? false;
            
            // Advanced settings
            settings.FontSize = (int)FontSizeSlider.Value;
            settings.UseKatakana = UseKatakanaBox.IsChecked ?? false;
            settings.UseExtendedCharacters = UseExtendedBox.IsChecked ?? false;
            settings.MirrorMode = MirrorModeBox.IsChecked ?? false;
            settings.EasterEggs = EasterEggsBox.IsChecked ?? false;
            
            // Colors
            var selectedItem = ThemePresetBox.SelectedItem as ComboBoxItem;
            // Falls back to "Classic Green" when no item is selected.
            settings.ThemePreset = selectedItem?.Content?.ToString() ?? "Classic Green";
            // Read from the checkbox here, so the user's final tick overrides whatever the preset
            // handler set.
            settings.RandomColors = RandomColorsBox.IsChecked ?? false;
            
            settings.Save();
            
            // Persisting happens before the result is set, so the caller sees true only after Save
            // has run.
            DialogResult = true;
            Close();
        }
        
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving. The working copy is discarded, including any colour changes
            // made in this session.
            DialogResult = false;
            Close();
        }
        
        private void About_Click(object sender, RoutedEventArgs e)
        {
            // The version comes from the running assembly. If it is null, the null-conditional
            // parts print empty, for example "Version ..".
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var aboutText = $"Matrix Screensaver Pro\r\n" +
                           $"Version {version?.Major}.{version?.Minor}.{version?.Build}\r\n\r\n" +
                           $"Created by: AlbeZa\r\n" +
                           $"Date: December 2025\r\n\r\n" +
                           $"A Matrix-style digital rain screensaver\r\n" +
                           $"inspired by the classic film.\r\n\r\n" +
                           $"© 2025 AlbeZa. All rights reserved.";
            
            MessageBox.Show(aboutText,
                "About Matrix Screensaver", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        
        private void ViewLogs_Click(object sender, RoutedEventArgs e)
        {
            // The log is expected under the user's local application data folder, in a MatrixSaver
            // subfolder.
            string logPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MatrixSaver", "log.txt");
                
            // When the file is missing, an informational message is shown instead of launching an
            // editor.
            if (System.IO.File.Exists(logPath))
            {
                try
                {
                    // The log is opened in Notepad with the log path as its argument. If the
                    // launch throws, the error is caught and its message is shown to the user.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "notepad.exe",
                        Arguments = logPath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to open log file:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("No log file found. Logs will be created when the screensaver runs.", 
                    "View Logs", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
