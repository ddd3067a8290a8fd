using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MatrixSaver
{
    public partial class MainSaverWindow : Window
    {
        /// <summary>
        /// Both stay null until OnLoaded runs, so the Closed handler and the tick use null checks.
        /// </summary>
        private MatrixDXEngine? engine;
        private DispatcherTimer? timer;
        /// <summary>
        /// The first mouse move after launch only records a reference point; later moves are
        /// measured against it.
        /// </summary>
        private bool isFirstMouseMove = true;
        private Point? initialMousePosition;

        public MainSaverWindow()
        {
            try
            {
                Logger.Log("MainSaverWindow constructor starting");
                InitializeComponent();
                Logger.Log("InitializeComponent completed");

                // Subscribe to Loaded event to initialize DirectX after window is ready
                this.Loaded += OnLoaded;

                // Always allow mouse to close window
                this.MouseMove += ExitSaver;
                // Any key press ends the saver; mouse moves pass through the distance check in
                // ExitSaver first.
                this.KeyDown += ExitSaver;

                Logger.Log("MainSaverWindow constructor completed");

                // Cleanup
                this.Closed += (s, e) =>
                {
                    Logger.Log("Window closing - cleaning up DirectX");
                    timer?.Stop();
                    engine?.Dispose();
                };
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                throw;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Initialize Direct2D/DirectWrite engine now that window has valid dimensions
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // ActualWidth and ActualHeight are device-independent units, so they are scaled by
                // the window's DPI and cut to whole numbers for the render target's pixel size.
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
                engine = new MatrixDXEngine(
                    hwnd,
                    (int)(this.ActualWidth * dpi.DpiScaleX),
                    (int)(this.ActualHeight * dpi.DpiScaleY)
                );
                Logger.Log("MatrixDXEngine created");

                // Initialize animation timer at 60 FPS
                timer = new DispatcherTimer();
                // 16 ms gives about 60 ticks a second; the real rate depends on the dispatcher.
                timer.Interval = TimeSpan.FromMilliseconds(16);
                timer.Tick += (s, ev) => {
                    try
                    {
                        engine?.Render();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(ex);
                        // After one render failure the timer stops for good, so the error is not
                        // logged on every frame.
                        timer?.Stop();
                    }
                };
                timer.Start();
                Logger.Log("Timer started at 60 FPS");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Handles both MouseMove and KeyDown; a key always exits, a mouse move only past the
        /// threshold.
        /// </summary>
        private void ExitSaver(object sender, System.Windows.Input.InputEventArgs e)
        {
            // For mouse move, check if position actually changed significantly
            if (e is System.Windows.Input.MouseEventArgs mouseArgs)
            {
                // Ignore the very first mouse move after launch (window creation artifact)
                if (isFirstMouseMove)
                {
                    initialMousePosition = mouseArgs.GetPosition(this);
                    isFirstMouseMove = false;
                    Logger.Log($"Initial mouse position captured: {initialMousePosition}");
                    return;
                }

                // Check if mouse moved more than 10 pixels from initial position
                if (initialMousePosition.HasValue)
                {
                    var currentPos = mouseArgs.GetPosition(this);
                    // Straight-line distance from the first recorded point, so a move from (0,0)
                    // to (6,8) is exactly 10 and exits.
                    var distance = Math.Sqrt(
                        Math.Pow(currentPos.X - initialMousePosition.Value.X, 2) +
                        Math.Pow(currentPos.Y - initialMousePosition.Value.Y, 2)
                    );

                    if (distance < 10)
                    {
                        // Movement too small, ignore (rendering jitter)
                        return;
                    }
                }
            }

            // For any keyboard or significant mouse movement, exit
            Logger.Log($"Exiting screensaver - Event: {e.GetType().Name}");
            // Shuts down the whole application, closing the windows on every monitor.
            Application.Current.Shutdown();
        }
    }

}
