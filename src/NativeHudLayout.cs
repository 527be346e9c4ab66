/*
 * Holds the stateless arithmetic shared by the HUD: glyph baselines, grid widths, Bezier easing,
 * health bands, cooldown fractions and scaling or clamping of a panel against the screen size.
 */
using System;

namespace OverlayHUD
{
    static class NativeHudLayout
    {
        internal const float MonsterSize = 70f;
        internal const float ColumnPitch = 80f;
        internal const float RowPitch = 102f;
        internal const float BorderWidth = 3.28125f;

        /// <summary>
        /// Scale that fits a width-by-height box inside a square of boxSize. Sizes under 1 count as
        /// 1, so zero never divides. For example, 140 by 70 into 70 gives 0.5.
        /// </summary>
        internal static float ContainScale(float width, float height, float boxSize) =>
            Math.Min(boxSize / Math.Max(1f, width), boxSize / Math.Max(1f, height));

        internal static float TextBaseline(float centerY, float lineTop, float lineBottom, float scale) =>
            centerY + (lineTop + lineBottom) * scale / 2f;

        /// <summary>
        /// Columns sit 80 apart, less 10 so that there is no gap after the last one: 4 columns give
        /// 310, and zero or negative counts give 0. Width adds 20 and ignores its horizontal
        /// argument.
        /// </summary>
        internal static float GridWidth(int cols) => Math.Max(0f, cols * ColumnPitch - 10f);
        internal static float Width(bool horizontal, int columns) => GridWidth(columns) + 20f;
        internal static float MonsterRowPitch(float size, bool healthVisible) => size * (healthVisible ? RowPitch : 84f) / MonsterSize;

        /// <summary>
        /// Evaluates a cubic Bezier easing curve from (0,0) to (1,1). Twelve bisection steps find
        /// the curve parameter whose x equals t, then y is computed at that parameter. Bisection
        /// relies on x rising with the parameter, which holds for control x values between 0 and 1.
        /// </summary>
        internal static float Ease(float t, float x1, float y1, float x2, float y2)
        {
            if (t <= 0) return 0; if (t >= 1) return 1;
            float low = 0f, high = 1f;
            for (int i = 0; i < 12; i++)
            {
                float mid = (low + high) / 2f, inverse = 1f - mid;
                if (3 * inverse * inverse * mid * x1 + 3 * inverse * mid * mid * x2 + mid * mid * mid < t) low = mid; else high = mid;
            }
            float parameter = (low + high) / 2f, remaining = 1f - parameter;
            return 3 * remaining * remaining * parameter * y1 + 3 * remaining * parameter * parameter * y2 + parameter * parameter * parameter;
        }

        /// <summary>
        /// A ratio at or below 0.1 gives band 0, at or below 0.3 band 1, at or below 0.6 band 2,
        /// and anything higher band 3; 0.3 itself is band 1.
        /// </summary>
        internal static int HealthBand(float ratio) => ratio <= .1f ? 0 : ratio <= .3f ? 1 : ratio <= .6f ? 2 : 3;

        /// <summary>
        /// Fraction of the cooldown still to run, clamped to 0..1, for example 3 seconds left of 10
        /// gives 0.3. Any non-finite input or a duration of zero or less gives 0.
        /// </summary>
        internal static float CooldownFraction(double now, double deadline, double duration)
        {
            if (duration <= 0 || double.IsNaN(duration) || double.IsInfinity(duration) ||
                double.IsNaN(now) || double.IsInfinity(now) || double.IsNaN(deadline) || double.IsInfinity(deadline)) return 0;
            double remaining = deadline - now;
            if (double.IsNaN(remaining) || double.IsInfinity(remaining)) return 0;
            return (float)Math.Max(0, Math.Min(1, remaining / duration));
        }

        /// <summary>
        /// Keeps the requested scale on screens 16:9 or wider and shrinks it on narrower ones: 1440
        /// by 1080 gives 0.75 of the request.
        /// </summary>
        internal static float ViewportScale(float requested, int screenWidth, int screenHeight) =>
            requested * Math.Min(1f, 1080f * Math.Max(1, screenWidth) / (1920f * Math.Max(1, screenHeight)));

        /// <summary>
        /// Caps the scale so the panel plus a 40 margin fits a viewport 1080 high whose width
        /// follows the screen's aspect ratio, with 0.01 as the floor.
        /// </summary>
        internal static float FitScale(float requested, int screenWidth, int screenHeight, float width, float height)
        {
            float limit = 1080f * Math.Max(1, screenWidth) / Math.Max(1, screenHeight);
            return Math.Max(0.01f, Math.Min(requested, Math.Min(limit / (width + 40), 1080f / (height + 40))));
        }

        /// <summary>
        /// Keeps a centred panel at least 20 from either side; when the panel is too wide for that,
        /// the offset becomes 0.
        /// </summary>
        internal static float ClampX(float offset, float viewportWidth, float panelWidth)
        {
            float maximum = Math.Max(0f, (viewportWidth - panelWidth) / 2f - 20f);
            return Math.Max(-maximum, Math.Min(offset, maximum));
        }

        /// <summary>
        /// When the panel is taller than the viewport allows, the lower bound wins and the result
        /// is 20.
        /// </summary>
        internal static float ClampY(float offset, float viewportHeight, float panelHeight)
        {
            return Math.Max(20f, Math.Min(offset, viewportHeight - panelHeight - 20f));
        }
    }
}
