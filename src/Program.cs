/*
 * Entry point that logs the raw arguments, parses the first one into a mode, and then acts on it
 * directly. /c shows the settings dialog, /p is only logged, and any other mode opens a
 * borderless, topmost window on each screen and runs the WPF message loop. An App is created
 * first, so the screensaver windows run inside that application and under its unhandled-exception
 * handler.
 */
using System;
using System.Windows;

namespace MatrixSaver
{
    public class Program
    {
        /// <summary>
        /// WPF windows need a single-threaded apartment thread, which STAThread gives the main
        /// thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Logger.Log("=== Application Entry Point ===");
            Logger.Log($"Main() called with {args.Length} arguments");
            for (int i = 0; i < args.Length; i++)
            {
                Logger.Log($"  Arg: '{args[i]}'");
            }

            // Also log the command line from the environment
            var cmdLineArgs = Environment.GetCommandLineArgs();
            Logger.Log($"Environment.GetCommandLineArgs() count: {cmdLineArgs.Length}");
            for (int i = 0; i < cmdLineArgs.Length; i++)
            {
                Logger.Log($"  CmdLine: '{cmdLineArgs[i]}'");
            }

            // Handle mode immediately - parse from args
            string mode = (args.Length > 0 ? args[0] : "/s").ToLower();
            if (mode.Contains(":"))
            {
                mode = mode.Substring(0, mode.IndexOf(':'));
            }

            Logger.Log($"Parsed mode: {mode}");

            // Create App instance for WPF Application context
            var app = new App();

            try
            {
                if (mode == "/c" || mode.StartsWith("/c"))
                {
                    Logger.Log("Opening settings window");
                    var settings = new SettingsWindow();
                    settings.Topmost = true;
                    settings.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    // ShowDialog runs its own loop until the dialog closes, and then Main returns.
                    settings.ShowDialog();
                    // Don't call app.Run() for settings
                }
                else if (mode == "/p" || mode.StartsWith("/p"))
                {
                    Logger.Log("Preview mode requested - skipping (use Settings button to configure)");
                    // Don't create window or app for preview
                }
                else
                {
                    Logger.Log("Starting screensaver mode");
                    int screenCount = System.Windows.Forms.Screen.AllScreens.Length;
                    Logger.Log($"Found {screenCount} screen(s)");

                    // Screen bounds are in pixels and WPF places windows in device-independent
                    // units, so the bounds are scaled by WPF's ratio of the two.
                    var scale = SystemParameters.PrimaryScreenWidth / System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width;
                    // Every screen gets its own window, sized in device-independent units from its
                    // pixel bounds: with scale 0.8, a 1920 by 1080 screen becomes 1536 by 864.
                    foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                    {
                        Logger.Log($"Creating window for screen: {screen.Bounds}");
                        var window = new MainSaverWindow();
                        // Removing the border and resize grip and keeping the window on top lets
                        // it fill its screen above other windows.
                        window.WindowStyle = WindowStyle.None;
                        window.ResizeMode = ResizeMode.NoResize;
                        window.WindowState = WindowState.Normal;
                        window.Topmost = true;
                        window.Left = screen.Bounds.Left * scale;
                        window.Top = screen.Bounds.Top * scale;
                        window.Width = screen.Bounds.Width * scale;
                        window.Height = screen.Bounds.Height * scale;
                        window.Show();
                        Logger.Log("Window shown");
                    }

                    // Start WPF event loop for screensaver mode
                    app.Run();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and shown together with the log path, and then Main returns.
                Logger.LogError(ex);
                System.Windows.MessageBox.Show($"Error: {ex.Message}\n\nLog file: {System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MatrixSaver", "log.txt")}",
                    "Matrix Screensaver Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
    }

}
