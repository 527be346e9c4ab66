using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD
{
    /// <summary>
    /// Draws a slanted band of light across the rect while phase runs from 0.75 to 1, mapping the
    /// Source texture over the rect. The band is four strips between five offsets whose alphas go
    /// 0, .25, .8, .25, 0. Each strip starts as a parallelogram, is clipped to the left and right
    /// edges of the rect, and is fanned into triangles. polygon and clipped are scratch lists
    /// reused on every rebuild.
    /// </summary>
    public sealed class NativeShimmer : MaskableGraphic
    {
        static readonly float[] Stops = { -.3f, -.12f, 0f, .12f, .3f };
        static readonly float[] Alphas = { 0f, .25f, .8f, .25f, 0f };
        readonly List<Vector2> polygon = new List<Vector2>(8), clipped = new List<Vector2>(8);
        internal Texture2D Source;
        float phase;

        internal float Phase
        {
            get { return phase; }
            set
            {
                value = float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
                if (phase == value) return;
                phase = value;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture { get { return Source; } }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            if (Source == null || phase <= .75f || phase >= 1 || rect.width <= 0 || rect.height <= 0) return;
            // Fades in over 0.75 to 0.77 and out over 0.96 to 1 so the highlight does not pop; the
            // sweep itself eases across 0.75 to 0.96.
            float fade = Mathf.InverseLerp(.75f, .77f, phase) * (1f - Mathf.InverseLerp(.96f, 1f, phase));
            float sweep = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.75f, .96f, phase));
            float skew = Mathf.Tan(20f * Mathf.Deg2Rad);
            // The band starts and ends fully outside the rect: 30% of the width covers the
            // outermost stop of 0.3, and half the slant covers the tilt.
            float overshoot = rect.width * .30f + rect.height * skew * .5f;
            float start = Mathf.Lerp(rect.xMin - overshoot, rect.xMax + overshoot, sweep);
            // Where the band's slanted centre line crosses the bottom and top edges of the rect.
            float bottom = start - rect.height * skew * .5f, top = start + rect.height * skew * .5f;
            for (int band = 0; band < Stops.Length - 1; band++)
            {
                float a = Stops[band] * rect.width, b = Stops[band + 1] * rect.width;
                polygon.Clear();
                polygon.Add(new Vector2(bottom + a, rect.yMin));
                polygon.Add(new Vector2(top + a, rect.yMax));
                polygon.Add(new Vector2(top + b, rect.yMax));
                polygon.Add(new Vector2(bottom + b, rect.yMin));
                // The left clip writes into clipped and the right clip writes back into polygon,
                // which then holds the final shape. No vertical clip is needed because the corners
                // already lie on yMin and yMax.
                Clip(polygon, clipped, rect.xMin, true);
                Clip(clipped, polygon, rect.xMax, false);
                int basis = mesh.currentVertCount;
                foreach (var point in polygon)
                {
                    // Horizontal offset from the slanted centre line at the point's height. It
                    // equals a or b on the strip's edges, so alpha interpolates across the strip.
                    float distance = point.x - start - (point.y - rect.center.y) * skew;
                    var tint = color;
                    tint.a *= fade * Mathf.Lerp(Alphas[band], Alphas[band + 1], Mathf.InverseLerp(a, b, distance));
                    var uv = new Vector2((point.x - rect.xMin) / rect.width, (point.y - rect.yMin) / rect.height);
                    mesh.AddVert(point, tint, uv);
                }
                // The clipped strip is convex, so a fan works; with fewer than three points no
                // triangles are added.
                for (int i = 1; i < polygon.Count - 1; i++) mesh.AddTriangle(basis, basis + i, basis + i + 1);
            }
        }

        /// <summary>
        /// One Sutherland-Hodgman pass against a vertical line: keepRight keeps x &gt;= edge,
        /// otherwise x &lt;= edge, and points exactly on the line count as inside. Starting from
        /// the last point handles the closing edge, and a crossing point is inserted wherever two
        /// neighbours straddle the line.
        /// </summary>
        static void Clip(List<Vector2> input, List<Vector2> output, float edge, bool keepRight)
        {
            output.Clear();
            if (input.Count == 0) return;
            var last = input[input.Count - 1];
            bool lastInside = keepRight ? last.x >= edge : last.x <= edge;
            foreach (var point in input)
            {
                bool inside = keepRight ? point.x >= edge : point.x <= edge;
                if (inside != lastInside)
                {
                    float amount = (edge - last.x) / (point.x - last.x);
                    output.Add(new Vector2(edge, Mathf.Lerp(last.y, point.y, amount)));
                }
                if (inside) output.Add(point);
                last = point; lastInside = inside;
            }
        }
    }
}
