/*
 * Renders ScreenEffects.DrawEffect output into new 32-bit ARGB bitmaps and checks several things:
 * how much area it covers, the clear centre hole, differences between presets, stillness under
 * reduced motion, invalid input, and window placement from ScreenEffects.CenterBounds. Run is the
 * only entry point, and the first failed Check throws an Exception carrying its message, so no
 * later checks run. Every check goes through the shared helpers Render, Pixels and Same.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace GarnoRa {
    internal static class EffectsTests {
        private static void Check(bool value, string message) {
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// The caller must dispose the returned bitmap. A new Format32bppArgb bitmap starts fully
        /// transparent, so any pixel with alpha above zero was drawn by the effect.
        /// </summary>
        private static Bitmap Render(FeedbackBatch batch, double progress, bool reduced, int size) {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap)) {
                ScreenEffects.DrawEffect(graphics, new Rectangle(0, 0, size, size), batch, progress, reduced);
            }
            return bitmap;
        }

        /// <summary>
        /// Reads every pixel with GetPixel, so the cost grows with the square of the size.
        /// </summary>
        private static int Pixels(Bitmap bitmap) {
            int count = 0;
            for (int y = 0; y < bitmap.Height; y++) {
                for (int x = 0; x < bitmap.Width; x++) {
                    if (bitmap.GetPixel(x, y).A > 0) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Assumes both bitmaps have the same dimensions. It walks the first bitmap's size,
        /// compares packed ARGB values and stops at the first difference.
        /// </summary>
        private static bool Same(Bitmap first, Bitmap second) {
            for (int y = 0; y < first.Height; y++) {
                for (int x = 0; x < first.Width; x++) {
                    var a = first.GetPixel(x, y); var b = second.GetPixel(x, y);
                    if (a.ToArgb() != b.ToArgb()) return false;
                }
            }
            return true;
        }

        public static void Run() {
            // 300px and 600px windows, every preset, with and without reduced motion: sparse, centre hole kept, background transparent.
            foreach (int size in new int[] { 300, 600 }) for (int preset = 0; preset < 3; preset++) foreach (bool reduced in new bool[] { false, true }) {
                using (var bitmap = Render(FeedbackBatch.Sample(preset), .25, reduced, size)) {
                    // The upper bound scales with area: at 300px the effect may light at most 7500
                    // of the 90000 pixels.
                    int pixels = Pixels(bitmap); Check(pixels > 50 && pixels < size * size / 12, "Effect must occupy a small sparse area.");
                    // The hole radius is 8px at 300px and 16px at 600px, and only pixels inside
                    // that circle must stay transparent.
                    int center = size / 2, mapped = size * 8 / 300;
                    for (int y = center - mapped; y <= center + mapped; y++) for (int x = center - mapped; x <= center + mapped; x++) {
                        if ((x - center) * (x - center) + (y - center) * (y - center) <= mapped * mapped) Check(bitmap.GetPixel(x, y).A == 0, "Effect covered the aim-center hole.");
                    }
                    // Only the two opposite corners are sampled to confirm the background stays
                    // transparent.
                    Check(bitmap.GetPixel(0, 0).A == 0 && bitmap.GetPixel(size - 1, size - 1).A == 0, "Effect filled its transparent window background.");
                }
            }
            // Presets have distinct visual identities; multi-kill is strongest and reduced motion is static.
            using (var ordinary = Render(FeedbackBatch.Sample(0), .25, false, 300)) using (var headshot = Render(FeedbackBatch.Sample(1), .25, false, 300)) using (var multi = Render(FeedbackBatch.Sample(2), .25, false, 300)) {
                Check(!Same(ordinary, headshot) && !Same(headshot, multi) && !Same(ordinary, multi), "Ordinary, headshot and multi effects must differ.");
                Check(Pixels(multi) > Pixels(ordinary), "Multi-kill must have a stronger outline.");
            }
            // For each of the three presets, progress 0 and progress .25 must give identical
            // frames when reduced motion is on.
            for (int preset = 0; preset < 3; preset++) using (var startFrame = Render(FeedbackBatch.Sample(preset), 0, true, 300)) using (var laterFrame = Render(FeedbackBatch.Sample(preset), .25, true, 300)) Check(Same(startFrame, laterFrame), "Reduced motion must not move, expand, or rotate.");
            // Outside or invalid lifetime, null, an empty batch, negative and offset displays draw safely.
            foreach (double progress in new[] { -1, 1, 2, double.NaN, double.PositiveInfinity }) using (var expired = Render(FeedbackBatch.Sample(1), progress, false, 300)) Check(Pixels(expired) == 0, "Expired or invalid progress must not draw.");
            // A null batch and a batch with Count 0 must both leave every pixel transparent.
            using (var nullBatch = Render(null, .3, false, 300)) Check(Pixels(nullBatch) == 0, "Null batch drew an effect.");
            using (var emptyBatch = Render(new FeedbackBatch { Count = 0 }, .3, false, 300)) Check(Pixels(emptyBatch) == 0, "Empty batch drew an effect.");
            // At 96 DPI the window is expected to be 300px and centred on the monitor: -1920 + 960
            // - 150 = -1110 and -1080 + 540 - 150 = -690.
            var negative = ScreenEffects.CenterBounds(new Rectangle(-1920, -1080, 1920, 1080), 96u);
            Check(negative == new Rectangle(-1110, -690, 300, 300), "Negative monitor origin was lost.");
            // Doubling the DPI to 192 doubles the window to 600px: 1920 + 1280 - 300 = 2900 and
            // 720 - 300 = 420.
            var offset = ScreenEffects.CenterBounds(new Rectangle(1920, 0, 2560, 1440), 192u);
            Check(offset == new Rectangle(2900, 420, 600, 600), "Selected display DPI or center is incorrect.");
            // Draws into a 300px area offset by 50 on a 400px canvas filled with dark blue. The
            // area's centre (200,200) and the pixel just left of the area must both keep that
            // fill.
            using (var bitmap = new Bitmap(400, 400)) using (var graphics = Graphics.FromImage(bitmap)) {
                graphics.Clear(Color.DarkBlue);
                ScreenEffects.DrawEffect(graphics, new Rectangle(50, 50, 300, 300), FeedbackBatch.Sample(1), .2, false);
                Check(bitmap.GetPixel(200, 200).ToArgb() == Color.DarkBlue.ToArgb(), "Renderer modified the caller center background.");
                Check(bitmap.GetPixel(49, 200).ToArgb() == Color.DarkBlue.ToArgb(), "Renderer escaped its area.");
            }
        }
    }
}
