/*
 * Drives a text effect one Update per frame and checks its timeline. Characters appear while
 * scanning, lock to their real letter from left to right, hold at full opacity, fade, and then the
 * effect reports complete with nothing left to draw. Blank input completes on the first update.
 */
using MatrixSaver;
using Xunit;

namespace MatrixSaver.Tests
{
    public class TextEmergenceEffectTests
    {
        [Fact]
        public void TitleScansLocksLeftToRightHoldsFadesAndCompletes()
        {
            var effect = new TextEmergenceEffect("THE MATRIX", 800, 600, 10f, 20f, new Random(1));
            Assert.Empty(effect.GetDrawData());

            // Holds the frame at which each character index first stopped scanning; 0 means not
            // yet locked.
            var lockFrame = new int[10];
            int frame = 0;
            float lastOpacity = 1f;
            bool fading = false;
            // The 1000-frame cap ends the loop if the effect never completes.
            while (!effect.IsComplete && frame < 1000)
            {
                effect.Update();
                frame++;
                var items = effect.GetDrawData();
                if (frame == 1)
                {
                    Assert.Single(items);
                }
                foreach (var item in items)
                {
                    // Ten 10-pixel characters centred in 800 pixels start at x = 350, so X maps
                    // back to a string index. Index 3 is the space, which must never be drawn.
                    int index = (int)Math.Round((item.X - 350f) / 10f);
                    Assert.NotEqual(3, index);
                    Assert.NotEqual(' ', item.Ch);
                    Assert.Equal(270f, item.Y);
                    if (!item.IsScanning && lockFrame[index] == 0)
                    {
                        lockFrame[index] = frame;
                        Assert.Equal("THE MATRIX"[index], item.Ch);
                    }
                }
                // The last letter locks at frame 70 and is held for 300 frames at full opacity, so
                // fading may only start after that.
                if (frame < 70 + 300)
                {
                    Assert.All(items, item => Assert.Equal(1f, item.Opacity));
                }
                else if (items.Count > 0)
                {
                    fading = true;
                    Assert.True(items[0].Opacity < lastOpacity);
                    lastOpacity = items[0].Opacity;
                }
            }

            Assert.True(fading);
            Assert.True(effect.IsComplete);
            // About 120 fade frames follow the hold, so completion lands between frames 489 and
            // 491.
            Assert.InRange(frame, 70 + 300 + 119, 70 + 300 + 121);
            var locked = lockFrame.Where((f, i) => i != 3).ToArray();
            // Lock frames must be non-decreasing by index, with the space left out, which is what
            // makes the locking left to right.
            Assert.Equal(locked.OrderBy(f => f), locked);
            Assert.Equal(25, lockFrame[0]);
            Assert.Equal(70, lockFrame[9]);
            Assert.Empty(effect.GetDrawData());
        }

        [Fact]
        public void EmptyOrBlankTextCompletesOnFirstUpdate()
        {
            foreach (var text in new[] { "", "   " })
            {
                var effect = new TextEmergenceEffect(text, 800, 600, 10f, 20f, new Random(1));
                effect.Update();
                Assert.True(effect.IsComplete);
                Assert.Empty(effect.GetDrawData());
            }
        }
    }
}
