/*
 * Draws a rounded-rectangle stroke whose soft edges stay about one screen pixel wide whatever the
 * canvas scaling or camera. Each corner arc has 19 samples. Each sample has four vertices across
 * the stroke: a transparent one just outside the rect edge, two full-colour ones, and a
 * transparent one just past the stroke width. Neighbouring samples are stitched into three quad
 * bands around the loop.
 */
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD
{
    public sealed class NativeOutline : MaskableGraphic
    {
        internal float Radius = 11.2f;
        internal float Thickness = 3.28f;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            float minimum = Mathf.Min(rect.width, rect.height) * .5f;
            if (minimum <= 0 || Thickness <= 0) return;
            // Radius and stroke are limited to half the shorter side, so opposite corners cannot
            // cross.
            float radius = Mathf.Clamp(Radius, 0f, minimum);
            float stroke = Mathf.Min(Thickness, minimum);
            // WorldToScreenPoint needs a null camera for screen-space overlay canvases; other
            // render modes use the canvas camera.
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // Projects the local origin and unit axes to screen space to learn how many pixels one
            // local unit covers along each axis.
            Vector2 origin = RectTransformUtility.WorldToScreenPoint(camera, rectTransform.TransformPoint(Vector3.zero));
            Vector2 xAxis = RectTransformUtility.WorldToScreenPoint(camera, rectTransform.TransformPoint(Vector3.right)) - origin;
            Vector2 yAxis = RectTransformUtility.WorldToScreenPoint(camera, rectTransform.TransformPoint(Vector3.up)) - origin;
            int vertices = 4 * (18 + 1);
            for (int corner = 0; corner < 4; corner++)
            {
                for (int step = 0; step <= 18; step++)
                {
                    float angle = (corner * 90 + step * 90f / 18f) * Mathf.Deg2Rad;
                    var normal = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    float screenSpan = Mathf.Abs(xAxis.x * yAxis.y - xAxis.y * yAxis.x);
                    var gradient = new Vector2(yAxis.y * normal.x - xAxis.y * normal.y,
                                               -yAxis.x * normal.x + xAxis.x * normal.y);
                    // Local distance along the normal that spans one screen pixel, derived from
                    // the inverse of the 2x2 local-to-screen matrix; a degenerate matrix falls
                    // back to 1.
                    float derivative = screenSpan > .000001f ? gradient.magnitude / screenSpan : 1f;
                    float edgeSpan = Mathf.Min(derivative, stroke);
                    var edge = color;
                    // When the stroke is thinner than a pixel, alpha is cut by stroke over that
                    // span, so hairlines fade out rather than drawing a full opaque pixel.
                    edge.a *= Mathf.Min(1f, stroke / Mathf.Max(derivative, .000001f));
                    var transparent = edge; transparent.a = 0;
                    mesh.AddVert(Point(rect, radius, -edgeSpan * .5f, corner, normal), transparent, Vector4.zero);
                    mesh.AddVert(Point(rect, radius, edgeSpan * .5f, corner, normal), edge, Vector4.zero);
                    mesh.AddVert(Point(rect, radius, stroke - edgeSpan * .5f, corner, normal), edge, Vector4.zero);
                    mesh.AddVert(Point(rect, radius, stroke + edgeSpan * .5f, corner, normal), transparent, Vector4.zero);
                }
            }
            // vertices counts samples (76), each holding four vertices; the modulo joins the last
            // sample back to the first to close the loop.
            for (int current = 0; current < vertices; current++)
            {
                int next = (current + 1) % vertices;
                for (int band = 0; band < 3; band++)
                {
                    int a = current * 4 + band, b = next * 4 + band;
                    mesh.AddTriangle(a, b, b + 1); mesh.AddTriangle(a, b + 1, a + 1);
                }
            }
        }

        /// <summary>
        /// Returns a point on a corner arc after the rect edge is moved inward by inset. The arc
        /// radius shrinks by the same amount, so the inner and outer curves stay concentric, and a
        /// negative inset grows it. Corners 0 to 3 are top-right, top-left, bottom-left and
        /// bottom-right, matching angle ranges 0-90 through 270-360.
        /// </summary>
        static Vector2 Point(Rect rect, float radius, float inset, int corner, Vector2 normal)
        {
            inset = Mathf.Min(inset, Mathf.Min(rect.width, rect.height) * .5f);
            float cornerRadius = Mathf.Max(0, radius - inset);
            float cx = corner == 0 || corner == 3 ? rect.xMax - inset - cornerRadius : rect.xMin + inset + cornerRadius;
            float cy = corner < 2 ? rect.yMax - inset - cornerRadius : rect.yMin + inset + cornerRadius;
            return new Vector2(cx, cy) + normal * cornerRadius;
        }
    }
}
