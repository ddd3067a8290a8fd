namespace MatrixSaver;

/// <summary>
/// A per-character text emergence: each character independently
/// scans through random katakana, digits and letters and then
/// locks into its final character. Staggered so characters
/// lock in one at a time, left to right.
/// </summary>
internal class TextEmergenceEffect
{
    private const int STAGGER_FRAMES = 5;
    private const int SCAN_FRAMES = 25;
    private const int HOLD_FRAMES = 300;
    private const int FADE_FRAMES = 120;

    private const string SCAN_CHARS = "ｦｱｳｴｵｶｷｹｺｻｼｽｾｿﾀﾂﾃﾅﾆﾇﾈﾊﾋﾎﾏﾐﾑﾒﾓﾔﾕﾗﾘﾜ0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private readonly System.Random rand;
    private int frame;
    private readonly int lastLockFrame;

    private enum CharPhase { Waiting, Scanning, Locked, Fading, Done }

    private class EmergenceChar
    {
        public char Target;
        public char Display;
        public float X, Y;
        public int Index;
        public CharPhase Phase;
        public float Opacity = 1f;
    }

    private readonly List<EmergenceChar> chars = new();

    public bool IsComplete { get; private set; }

    public TextEmergenceEffect(string text, int screenWidth, int screenHeight,
        float charWidth, float charHeight, System.Random rand)
    {
        this.rand = rand;

        float totalWidth = text.Length * charWidth;
        // Centres the whole string, spaces included, assuming a fixed character width. Text wider
        // than the screen gives a negative startX.
        float startX = (screenWidth - totalWidth) / 2f;
        float y = screenHeight * 0.45f;

        // Find the index of the last non-space character
        int lastNonSpace = 0;
        // Stays 0 for empty or all-space text, giving lastLockFrame = SCAN_FRAMES. Such text has
        // no non-Done characters, so it completes on the first Update.
        for (int i = text.Length - 1; i >= 0; i--)
        {
            if (text[i] != ' ') { lastNonSpace = i; break; }
        }

        // The "lock" phase starts after the last character's scan finishes
        lastLockFrame = lastNonSpace * STAGGER_FRAMES + SCAN_FRAMES;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            chars.Add(new EmergenceChar
            {
                Target = c,
                Display = c == ' ' ? ' ' : SCAN_CHARS[rand.Next(SCAN_CHARS.Length)],
                X = startX + i * charWidth,
                Y = y,
                Index = i,
                Phase = c == ' ' ? CharPhase.Done : CharPhase.Waiting,
                Opacity = 1f,
            });
        }
    }

    public void Update()
    {
        if (IsComplete) return;
        frame++;

        // Measured from the last non-space character's lock frame, so every visible character has
        // locked before the hold counts down. E.g. 10 characters: lock at 9*5+25 = 70, fading
        // begins at frame 370.
        bool holdEnded = frame >= lastLockFrame + HOLD_FRAMES;

        foreach (var c in chars)
        {
            if (c.Phase == CharPhase.Done) continue;

            // Each character starts 5 frames after the previous one and locks 25 frames after its
            // own start, so the last locks at index*5+25.
            int startFrame = c.Index * STAGGER_FRAMES;

            // Transition from Waiting to Scanning when it's time
            if (c.Phase == CharPhase.Waiting && frame >= startFrame)
                c.Phase = CharPhase.Scanning;

            // During scanning, cycle through random chars
            if (c.Phase == CharPhase.Scanning)
            {
                // A new random glyph every frame, including the frame of locking, where it is then
                // overwritten by the target.
                c.Display = SCAN_CHARS[rand.Next(SCAN_CHARS.Length)];

                // After scan time, lock in the real character
                if (frame >= startFrame + SCAN_FRAMES)
                {
                    c.Display = c.Target;
                    // If hold already ended, go straight to fading
                    c.Phase = holdEnded ? CharPhase.Fading : CharPhase.Locked;
                }
            }

            // If hold ended while this char was still locked, start fading
            else if (c.Phase == CharPhase.Locked && holdEnded)
                c.Phase = CharPhase.Fading;

            // Fade out
            if (c.Phase == CharPhase.Fading)
            {
                // Linear fade: 120 steps of 1/120 take opacity from 1 to 0. Float rounding may
                // leave a tiny positive value, needing one extra frame.
                c.Opacity -= 1f / FADE_FRAMES;
                if (c.Opacity <= 0f)
                {
                    c.Opacity = 0f;
                    c.Phase = CharPhase.Done;
                }
            }
        }

        // Check for completion
        bool allDone = true;
        foreach (var c in chars)
        {
            if (c.Phase != CharPhase.Done) { allDone = false; break; }
        }
        if (allDone) IsComplete = true;
    }

    public List<EmergenceDrawItem> GetDrawData()
    {
        var result = new List<EmergenceDrawItem>(chars.Count);
        foreach (var c in chars)
        {
            // Waiting characters are skipped so nothing is drawn before its staggered start; Done
            // covers spaces and faded characters.
            if (c.Phase == CharPhase.Done || c.Phase == CharPhase.Waiting) continue;
            result.Add(new EmergenceDrawItem
            {
                Ch = c.Display,
                X = c.X,
                Y = c.Y,
                Opacity = c.Opacity,
                IsScanning = c.Phase == CharPhase.Scanning,
            });
        }
        return result;
    }
}

internal struct EmergenceDrawItem
{
    public char Ch;
    public float X, Y;
    public float Opacity;
    public bool IsScanning;
}
