/*
 * Chooses what the saver shows from its command-line mode: a settings dialog for /c, a small
 * window for /p with a numeric second argument, and otherwise one window per screen sized to that
 * screen. Application_Startup parses the mode and creates the windows. The constructor installs a
 * dispatcher handler that logs any unhandled exception and shuts the application down. Failures
 * during startup are logged and reported in a message box that names the log file.
 */
using System;
using System.Linq;
using System.Windows;

namespace MatrixSaver
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Add global exception handler for unhandled exceptions
            this.DispatcherUnhandledException += (s, e) =>
            {
                Logger.LogError(e.Exception);
                Logger.Log("Unhandled exception - application will exit");
                // Handled is set so WPF does not treat the exception as fatal, which lets the log
                // entries land and Shutdown end the application.
                e.Handled = true;
                Shutdown();
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // DO NOT auto-create windows here - let Application_Startup handle it
        }

        public void Application_Startup(object sender, StartupEventArgs e)
        {
            Logger.Log("=== Application_Startup event ===");

            // Try both WPF args and environment command-line args
            string[] wpfArgs = e.Args;
            // GetCommandLineArgs puts the executable path first, so Skip(1) lines it up with
            // e.Args.
            string[] envArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();

            Logger.Log($"WPF Args count: {wpfArgs.Length}");
            Logger.Log($"Env Args count: {envArgs.Length}");
            Logger.Log("WPF Args: " + string.Join(" | ", wpfArgs));
            Logger.Log("Env Args: " + string.Join(" | ", envArgs));

            // Use whichever has data
            string[] args = envArgs.Length > 0 ? envArgs : wpfArgs;

            try
            {
                // With no arguments the mode defaults to /s; ToLower lets /C or /S match the
                // lower-case checks below.
                string mode = (args.Length > 0 ? args[0] : "/s").ToLower();
                // Remove any colon and handle (e.g., /p:123456 becomes /p)
                if (mode.Contains(":"))
                {
                    mode = mode.Substring(0, mode.IndexOf(':'));
                }

                Logger.Log($"Parsed mode: {mode}");

                // StartsWith also accepts longer forms such as /config; any mode not starting with
                // /c or /p, including /s, falls to the full-screen branch.
                if (mode == "/c" || mode.StartsWith("/c"))
                {
                    Logger.Log("Opening settings window");
                    var settings = new SettingsWindow();
                    settings.Topmost = true;
                    settings.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    // ShowDialog blocks until the settings window closes, and only then does the
                    // application shut down.
                    settings.ShowDialog();
                    Shutdown();
                }
                else if (mode == "/p" || mode.StartsWith("/p"))
                {
                    Logger.Log("Preview mode requested");
                    // Preview mode
                    if (args.Length > 1 && long.TryParse(args[1], out long handle))
                    {
                        Logger.Log($"Preview window handle: {handle}");
                        var win = new MainSaverWindow();
                        win.WindowStyle = WindowStyle.None;
                        win.ResizeMode = ResizeMode.NoResize;
                        win.Width = 300;
                        win.Height = 225;
                        win.Show();
                    }
                    else
                    {
                        Logger.Log("Preview mode - no window handle, showing mini preview");
                        Shutdown();
                    }
                }
                else
                {
                    Logger.Log("Starting screensaver mode");
                    // Full screensaver mode
                    int screenCount = System.Windows.Forms.Screen.AllScreens.Length;
                    Logger.Log($"Found {screenCount} screen(s)");

                    // Screen bounds are in pixels and WPF places windows in device-independent
                    // units, so the bounds are scaled by WPF's ratio of the two.
                    var scale = SystemParameters.PrimaryScreenWidth / System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width;
                    // Example: a primary screen 3840 pixels wide reported as 1920 units gives
                    // scale 0.5, so a second screen starting at pixel 3840 gets Left 1920.
                    foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                    {
                        Logger.Log($"Creating window for screen: {screen.Bounds}");
                        var window = new MainSaverWindow();
                        window.Left = screen.Bounds.Left * scale;
                        window.Top = screen.Bounds.Top * scale;
                        window.Width = screen.Bounds.Width * scale;
                        window.Height = screen.Bounds.Height * scale;
                        window.Show();
                        Logger.Log("Window shown");
                    }
                }
            }
            catch (Exception ex)
            {
                // The message box shows the same LocalApplicationData\MatrixSaver\log.txt path
                // that Logger writes to, then the application shuts down.
                Logger.LogError(ex);
                MessageBox.Show($"Error: {ex.Message}\n\nLog file: {System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MatrixSaver", "log.txt")}",
                    "Matrix Screensaver Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }
    }

}
