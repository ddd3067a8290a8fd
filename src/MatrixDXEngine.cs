/*
 * Draws the falling-character animation into a window with Direct2D and DirectWrite, one frame per
 * Render call. The width is split into 16-pixel columns. Each MatrixColumn moves a head position,
 * drops a MatrixChar every 12 units, and ages and removes those characters; DrawColumn fades each
 * one by its age. Render also reloads SaverSettings every 30 frames, pushes changes to the brushes
 * and columns, and draws the optional clock, quote and title overlays. The engine owns the
 * factories, render target, brushes and text formats and releases them in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using SharpDX;
using D2D = SharpDX.Direct2D1;
using DW = SharpDX.DirectWrite;

namespace MatrixSaver
{
    public class MatrixDXEngine : IDisposable
    {
        private readonly List<MatrixColumn> columns = new List<MatrixColumn>();
        private readonly D2D.WindowRenderTarget renderTarget;
        private readonly D2D.Factory d2dFactory;
        private readonly DW.Factory dwFactory;
        private readonly Random rand = new Random();

        private SaverSettings settings;
        private DW.TextFormat textFormat;
        private D2D.SolidColorBrush primaryBrush;
        private D2D.SolidColorBrush highlightBrush;
        private int width, height;
        private int frameCount;
        private bool usingRandomColors;
        private string? currentEasterEgg;
        private int easterEggFramesRemaining;
        private TextEmergenceEffect? titleEffect;
        private DW.TextFormat? titleFormat;

        public MatrixDXEngine(IntPtr hwnd, int width, int height)
        {
            this.width = width;
            this.height = height;
            this.settings = SaverSettings.Load();

            // Initialize Direct2D and DirectWrite factories
            d2dFactory = new D2D.Factory();
            dwFactory = new DW.Factory();

            // Create window render target
            var renderTargetProperties = new D2D.HwndRenderTargetProperties
            {
                Hwnd = hwnd,
                PixelSize = new SharpDX.Size2(width, height),
                PresentOptions = D2D.PresentOptions.Immediately
            };
            // The render target uses the pixel size given at construction and is never resized
            // afterwards. At 96 DPI one drawing unit is one pixel, the unit the engine draws in.
            renderTarget = new D2D.WindowRenderTarget(d2dFactory,
                new D2D.RenderTargetProperties { DpiX = 96, DpiY = 96 }, renderTargetProperties);

            // Create text format
            textFormat = new DW.TextFormat(dwFactory, "Consolas", settings.FontSize)
            {
                TextAlignment = DW.TextAlignment.Leading,
                ParagraphAlignment = DW.ParagraphAlignment.Near
            };

            // Create brushes
            primaryBrush = new D2D.SolidColorBrush(renderTarget, ToSharpDXColor(settings.PrimaryColor));
            highlightBrush = new D2D.SolidColorBrush(renderTarget, ToSharpDXColor(settings.HighlightColor));

            usingRandomColors = settings.RandomColors;

            Logger.Log($"DirectX initialized: RandomColors={usingRandomColors}, Speed={settings.ScrollSpeed}, Variability={settings.Variability}");

            InitializeColumns();

            if (settings.ShowTitle)
            {
                titleFormat = new DW.TextFormat(dwFactory, "Consolas", DW.FontWeight.Bold, DW.FontStyle.Normal, 32);
                // Measures one bold 32-point M so the title effect gets a cell width and height
                // matching titleFormat; the float.MaxValue bounds keep the layout from wrapping.
                using (var cell = new DW.TextLayout(dwFactory, "M", titleFormat, float.MaxValue, float.MaxValue))
                {
                    titleEffect = new TextEmergenceEffect("THE MATRIX", width, height,
                        cell.Metrics.WidthIncludingTrailingWhitespace, cell.Metrics.Height, rand);
                }
            }
        }

        private SharpDX.Mathematics.Interop.RawColor4 ToSharpDXColor(System.Windows.Media.Color color)
        {
            // RawColor4 takes Red, Green, Blue, Alpha as 0..1 floats
            return new SharpDX.Mathematics.Interop.RawColor4(
                color.R / 255.0f,
                color.G / 255.0f,
                color.B / 255.0f,
                color.A / 255.0f);
        }

        private bool ColorsEqual(System.Windows.Media.Color c1, System.Windows.Media.Color c2)
        {
            return c1.R == c2.R && c1.G == c2.G && c1.B == c2.B && c1.A == c2.A;
        }

        private void InitializeColumns()
        {
            // Columns are 16 pixels apart with no partial column at the right: a width of 1930
            // gives 120 columns, at x 0 through 1904.
            int colCount = width / 16;
            Logger.Log($"Creating {colCount} DirectX columns for {width}x{height}");
            for (int i = 0; i < colCount; i++)
            {
                // The bottom limit is at least 2000, and each column starts up to 1500 pixels
                // above the top so the streams arrive staggered.
                columns.Add(new MatrixColumn(i * 16, rand, settings, Math.Max(2000, height), initialY: rand.Next(-1500, 0)));
            }
        }

        public void Render()
        {
            frameCount++;

            // Reload settings every 30 frames (~0.5 sec)
            if (frameCount % 30 == 0)
            {
                // Load reads the JSON file from disk each time, so edits made while the saver runs
                // take effect within 30 frames.
                var newSettings = SaverSettings.Load();
                // Speed, variability, random colors, the two colors, the clock and easter eggs
                // count as changes; FontSize and MirrorMode are only read when the engine starts.
                bool settingsChanged = newSettings.ScrollSpeed != settings.ScrollSpeed ||
                                       newSettings.Variability != settings.Variability ||
                                       newSettings.RandomColors != settings.RandomColors ||
                                       !ColorsEqual(newSettings.PrimaryColor, settings.PrimaryColor) ||
                                       !ColorsEqual(newSettings.HighlightColor, settings.HighlightColor) ||
                                       newSettings.ShowClock != settings.ShowClock ||
                                       newSettings.EasterEggs != settings.EasterEggs;

                if (settingsChanged)
                {
                    settings = newSettings;
                    Logger.Log($"Settings reloaded: Speed={settings.ScrollSpeed}, RandomColors={settings.RandomColors}");

                    // Update brushes
                    primaryBrush.Color = ToSharpDXColor(settings.PrimaryColor);
                    highlightBrush.Color = ToSharpDXColor(settings.HighlightColor);
                    usingRandomColors = settings.RandomColors;

                    // Assign new random colors when enabled
                    if (usingRandomColors)
                    {
                        // Every accepted change while random colors are on gives each column a new
                        // hue; turning them off leaves the old colors in place but unread, because
                        // usingRandomColors is false.
                        foreach (var col in columns)
                            col.AssignRandomColor(rand);
                    }

                    // Update all columns with new settings
                    foreach (var col in columns)
                    {
                        // UpdateSettings also draws a new speed for each column, so any accepted
                        // change reshuffles the speeds.
                        col.UpdateSettings(settings);
                    }
                }
            }

            renderTarget.BeginDraw();
            renderTarget.Clear(new SharpDX.Mathematics.Interop.RawColor4(0, 0, 0, 1));

            foreach (var col in columns)
            {
                // Each column moves and ages its characters before it is drawn, so Age is already
                // at least 1 when a character is first drawn.
                col.Update();
                DrawColumn(col);
            }

            // Draw optional overlays
            if (settings.ShowClock)
            {
                DrawClock();
            }

            // Example: at frames 600, 1200 and so on there is a one-in-five chance to pick a
            // quote; a new pick replaces any quote still showing and restarts its 300 frames.
            if (settings.EasterEggs && frameCount % 600 == 0 && rand.Next(0, 5) == 0)
            {
                currentEasterEgg = GetRandomEasterEgg();
                easterEggFramesRemaining = 300;
            }

            if (easterEggFramesRemaining > 0)
            {
                DrawEasterEgg(currentEasterEgg);
                easterEggFramesRemaining--;
            }

            // The title is drawn last, over the columns and other overlays, until the effect
            // reports it is complete; its Update runs only inside DrawTitle, so it advances one
            // step per frame.
            if (titleEffect != null && !titleEffect.IsComplete)
            {
                DrawTitle(titleEffect);
            }

            renderTarget.EndDraw();
        }

        private void DrawColumn(MatrixColumn col)
        {
            var characters = col.GetCharacters();

            foreach (var c in characters)
            {
                double opacity = 1.0;
                // Characters are fully opaque up to age 40 and fade linearly over the next 10
                // frames: age 45 gives 0.5 and age 50 gives 0, and MatrixColumn removes them past
                // age 50.
                if (c.Age > 40)
                {
                    opacity = 1.0 - ((c.Age - 40) / 10.0);
                }
                opacity = Math.Max(0, Math.Min(1, opacity));

                // Random colors apply only when the flag is on and the column has a color;
                // otherwise characters of age 3 or less use the highlight brush and the rest use
                // the primary brush.
                if (usingRandomColors && col.RandomColor != null)
                {
                    // Create a temporary brush for this column's random color
                    var tempBrush = new D2D.SolidColorBrush(renderTarget, col.RandomColor.Value);
                    tempBrush.Opacity = (float)opacity;
                    // Each character is laid out in a 20 by 20 box at its column position, and the
                    // text format created at startup decides the font size.
                    renderTarget.DrawText(c.Char.ToString(), textFormat,
                        new SharpDX.Mathematics.Interop.RawRectangleF((float)c.X, (float)c.Y, (float)c.X + 20, (float)c.Y + 20), tempBrush);
                    tempBrush.Dispose();
                }
                else
                {
                    var brush = c.Age <= 3 ? highlightBrush : primaryBrush;
                    brush.Opacity = (float)opacity;
                    renderTarget.DrawText(c.Char.ToString(), textFormat,
                        new SharpDX.Mathematics.Interop.RawRectangleF((float)c.X, (float)c.Y, (float)c.X + 20, (float)c.Y + 20), brush);
                }
            }
        }

        private void DrawClock()
        {
            var now = DateTime.Now;
            string timeString = now.ToString("HH:mm:ss");
            string dateString = now.ToString("dddd, MMMM dd, yyyy");

            var clockFormat = new DW.TextFormat(dwFactory, "Consolas", DW.FontWeight.Bold, DW.FontStyle.Normal, 24);
            var dateFormat = new DW.TextFormat(dwFactory, "Consolas", DW.FontWeight.Normal, DW.FontStyle.Normal, 16);
            var clockBrush = new D2D.SolidColorBrush(renderTarget, ToSharpDXColor(settings.PrimaryColor));
            clockBrush.Opacity = 0.8f;

            // Both lines sit against the right edge: the time in a 180-unit-wide box from y 20,
            // the date in a 280-unit-wide box from y 60.
            renderTarget.DrawText(timeString, clockFormat,
                new SharpDX.Mathematics.Interop.RawRectangleF(width - 200, 20, width - 20, 70), clockBrush);
            renderTarget.DrawText(dateString, dateFormat,
                new SharpDX.Mathematics.Interop.RawRectangleF(width - 300, 60, width - 20, 100), clockBrush);

            clockBrush.Dispose();
            clockFormat.Dispose();
            dateFormat.Dispose();
        }

        private string GetRandomEasterEgg()
        {
            var eggs = new[] { "Wake up, Neo...", "The Matrix has you...", "Follow the white rabbit",
                "Knock, knock, Neo", "Free your mind", "There is no spoon", "I know kung fu",
                "Mr. Anderson...", "Welcome to the real world" };
            return eggs[rand.Next(eggs.Length)];
        }

        private void DrawEasterEgg(string? message)
        {
            var eggFormat = new DW.TextFormat(dwFactory, "Consolas", DW.FontWeight.Bold, DW.FontStyle.Italic, 32);
            eggFormat.TextAlignment = DW.TextAlignment.Center;
            var eggBrush = new D2D.SolidColorBrush(renderTarget,
                new SharpDX.Mathematics.Interop.RawColor4(1, 1, 1, 0.6f));

            // The quote is centred in a box spanning the middle half of the width and 100 units
            // around the vertical middle; for 1920 by 1080 that is x 480 to 1440 and y 490 to 590.
            renderTarget.DrawText(message, eggFormat,
                new SharpDX.Mathematics.Interop.RawRectangleF(width / 4, height / 2 - 50, width * 3 / 4, height / 2 + 50), eggBrush);

            eggBrush.Dispose();
            eggFormat.Dispose();
        }

        private void DrawTitle(TextEmergenceEffect effect)
        {
            effect.Update();
            foreach (var item in effect.GetDrawData())
            {
                // Letters the effect marks as scanning use the highlight brush, and each letter
                // gets a 40 by 60 box at the position the effect gives.
                var brush = item.IsScanning ? highlightBrush : primaryBrush;
                brush.Opacity = item.Opacity;
                renderTarget.DrawText(item.Ch.ToString(), titleFormat,
                    new SharpDX.Mathematics.Interop.RawRectangleF(item.X, item.Y, item.X + 40, item.Y + 60), brush);
            }
        }

        public void Dispose()
        {
            primaryBrush?.Dispose();
            highlightBrush?.Dispose();
            textFormat?.Dispose();
            titleFormat?.Dispose();
            renderTarget?.Dispose();
            dwFactory?.Dispose();
            d2dFactory?.Dispose();
        }
    }

    /// <summary>
    /// Keeps one stream of characters: a head position that moves by speed on each Update, plus the
    /// characters dropped behind it, which age and are removed after 50 frames or once past the
    /// vertical limit.
    /// </summary>
    internal class MatrixColumn
    {
        private double x, y, speed;
        private Random rand;
        private SaverSettings settings;
        private const int TRAIL_LENGTH = 50;
        private const double CHAR_SPACING = 12.0;
        // Character set: half-width Katakana + Numbers + Letters
        private const string CHARS = "ｦｱｳｴｵｶｷｹｺｻｼｽｾｿﾀﾂﾃﾅﾆﾇﾈﾊﾋﾎﾏﾐﾑﾒﾓﾔﾕﾗﾘﾜ0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private bool isReversed;
        private readonly int bottom;
        public SharpDX.Mathematics.Interop.RawColor4? RandomColor { get; private set; }

        private List<MatrixChar> characters = new();

        public MatrixColumn(double x, Random r, SaverSettings s, int bottom, int? initialY = null)
        {
            this.x = x;
            this.bottom = bottom;
            this.rand = r;
            this.settings = s;
            // Without initialY the head starts 50 to 500 pixels above the top; the engine passes a
            // value from -1500 to 0.
            this.y = initialY ?? rand.Next(-500, -50);
            RecalculateSpeed();

            // Random direction if Mirror enabled
            if (settings.MirrorMode && rand.Next(0, 10) < 2)  // 20% chance of reverse
            {
                // A reversed column moves up, so its head is placed within 500 pixels above the
                // bottom limit, replacing initialY.
                isReversed = true;
                y = rand.Next(bottom - 500, bottom);
            }

            // Assign random color if enabled
            if (settings.RandomColors)
            {
                AssignRandomColor(rand);
            }
        }

        public void UpdateSettings(SaverSettings s)
        {
            settings = s;
            RecalculateSpeed();
        }

        public void AssignRandomColor(Random r)
        {
            // Generate HSV-based bright color
            float hue = (float)(r.NextDouble() * 360);
            // Saturation 0.8 and full value keep the colors bright; example: hue 90 gives red 0.6,
            // green 1 and blue 0.2.
            RandomColor = HsvToRgb(hue, 0.8f, 1.0f);
        }

        private SharpDX.Mathematics.Interop.RawColor4 HsvToRgb(float h, float s, float v)
        {
            // The sector i decides which of v, p, q and t go to red, green and blue, and f is the
            // fraction through that 60-degree sector; for example, h 90 gives i 1 and f 0.5.
            int i = (int)(h / 60) % 6;
            float f = (h / 60) - (float)Math.Floor(h / 60);
            float p = v * (1 - s);
            float q = v * (1 - f * s);
            float t = v * (1 - (1 - f) * s);

            switch (i)
            {
                case 0:
                    return new SharpDX.Mathematics.Interop.RawColor4(v, t, p, 1);
                case 1:
                    return new SharpDX.Mathematics.Interop.RawColor4(q, v, p, 1);
                case 2:
                    return new SharpDX.Mathematics.Interop.RawColor4(p, v, t, 1);
                case 3:
                    return new SharpDX.Mathematics.Interop.RawColor4(p, q, v, 1);
                case 4:
                    return new SharpDX.Mathematics.Interop.RawColor4(t, p, v, 1);
                default:
                    return new SharpDX.Mathematics.Interop.RawColor4(v, p, q, 1);
            }
        }

        private void RecalculateSpeed()
        {
            // Speed from ScrollSpeed, spread by Variability
            double baseSpeed = (settings.ScrollSpeed / 100.0) * 20 + 2;
            double varFactor = settings.Variability / 100.0;
            double minSpeed = baseSpeed * (1 - (varFactor * 0.7));
            double maxSpeed = baseSpeed * (1 + (varFactor * 1.3));
            speed = minSpeed + (rand.NextDouble() * (maxSpeed - minSpeed));
        }

        public void Update()
        {
            y += isReversed ? -speed : speed;

            // Check if we should add new character
            double distanceTraveled = characters.Count == 0 ? 999 : (isReversed ?
                characters[characters.Count - 1].Y - y :
                y - characters[characters.Count - 1].Y);

            // Only one character is added per Update, so speeds above 12 leave wider gaps: a speed
            // of 30 drops one every 30 units.
            if (distanceTraveled >= CHAR_SPACING)
            {
                characters.Add(new MatrixChar
                {
                    Char = CHARS[rand.Next(CHARS.Length)],
                    X = x,
                    Y = y,
                    Age = 0
                });
            }

            // Update and remove old characters
            for (int i = characters.Count - 1; i >= 0; i--)
            {
                characters[i].Age++;

                // Y limits are -100 and the bottom: 2000, or the window height where that is more.
                bool shouldRemove = isReversed ?
                    characters[i].Y < -100 :
                    characters[i].Y > bottom;

                // With one new character per frame, a column holds at most 50 live characters,
                // since age 51 is removed.
                if (characters[i].Age > TRAIL_LENGTH || shouldRemove)
                {
                    characters.RemoveAt(i);
                }
            }

            // Respawn when column goes off-screen
            if ((isReversed && y < -100 && characters.Count == 0) ||
                (!isReversed && y > bottom && characters.Count == 0))
            {
                // The column respawns only once its head is past the limit and every character has
                // faded or left, and it gets a fresh speed.
                y = isReversed ? rand.Next(bottom - 500, bottom) : rand.Next(-500, -50);
                RecalculateSpeed();
            }
        }

        public List<MatrixChar> GetCharacters() => characters;
    }

    internal class MatrixChar
    {
        public char Char { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public int Age { get; set; }
    }
}
