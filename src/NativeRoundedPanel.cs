/*
 * Fills a rounded rectangle with a fan from the centre, plus a thin outer band that fades to
 * transparent for anti-aliasing. The first pass adds 52 opaque border points. The second adds the
 * same points pushed out by about one canvas pixel, with zero alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD
{
    public sealed class NativeRoundedPanel : MaskableGraphic
    {
        internal float Radius = 9f;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            if (rect.width <= 0 || rect.height <= 0) return;
            // Keeps opposite arcs from overlapping, so a 10-by-40 panel uses a radius of at most
            // 5.
            float r = Mathf.Min(Radius, Mathf.Min(rect.width, rect.height) / 2f);
            mesh.AddVert(rect.center, color, Vector4.zero);
            // One canvas pixel in local units: a scaleFactor of 2 gives a 0.5 feather, and a
            // missing or tiny factor is guarded.
            float antialias = 1f / Mathf.Max(.01f, canvas != null ? canvas.scaleFactor : 1f);
            for (int pass = 0; pass < 2; pass++)
            {
                Color c = color;
                if (pass == 1) c.a = 0f;
                for (int corner = 0; corner < 4; corner++)
                {
                    float cx = corner == 0 || corner == 3 ? rect.xMax - r : rect.xMin + r;
                    float cy = corner < 2 ? rect.yMax - r : rect.yMin + r;
                    for (int step = 0; step <= 12; step++)
                    {
                        float angle = (corner * 90 + step * 90f / 12f) * Mathf.Deg2Rad;
                        mesh.AddVert(new Vector3(cx + Mathf.Cos(angle) * (r + pass * antialias),
                                                 cy + Mathf.Sin(angle) * (r + pass * antialias)), c, Vector4.zero);
                    }
                }
            }
            // Border point i sits at index i + 1, after the centre, and its feathered twin at
            // vertices + i + 1. Each step adds one fan triangle and two band triangles.
            int vertices = 4 * (12 + 1);
            // The ring belongs to the center; the feather is a separate translucent band outside it.
            for (int i = 0; i < vertices; i++)
            {
                int next = (i + 1) % vertices;
                mesh.AddTriangle(0, i + 1, next + 1);
                mesh.AddTriangle(i + 1, vertices + i + 1, vertices + next + 1);
                mesh.AddTriangle(i + 1, vertices + next + 1, next + 1);
            }
        }
    }
}
