/*
 * Draws the unelapsed part of a cooldown as a filled pie that covers the whole rect, with its edge
 * following the rectangle's border instead of a circle. Remaining is a fraction from 0 to 1. The
 * elapsed part is cut out starting at 12 o'clock and grows clockwise. OnPopulateMesh fans
 * triangles from a centre vertex to points on the border.
 */
using UnityEngine;
using UnityEngine.UI;

namespace OverlayHUD
{
    public sealed class NativeCooldownSector : MaskableGraphic
    {
        float remaining;

        internal float Remaining
        {
            get { return remaining; }
            set
            {
                // NaN becomes 0 and every other value is clamped, so the mesh only ever sees
                // values from 0 to 1.
                value = float.IsNaN(value) ? 0f : Mathf.Clamp01(value);
                if (remaining == value) return;
                remaining = value;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            if (remaining <= 0 || rect.width <= 0 || rect.height <= 0) return;
            // Angles use sin for x and cos for y, so 0 points up and angles increase clockwise.
            // With 0.25 remaining, sweep is 270, and the quarter from 270 to 360 stays filled.
            float sweep = (1f - remaining) * 360f;
            // Angle from straight up to the top-right corner; the other three corners follow by
            // symmetry.
            float cornerAngle = Mathf.Atan2(rect.width, rect.height) * Mathf.Rad2Deg;
            mesh.AddVert(rect.center, color, Vector4.zero);
            AddRay(mesh, rect, sweep);
            // Steps at most 5 degrees, but a step is cut short at any corner lying strictly inside
            // it, so the border bends exactly at the corners instead of cutting across them.
            for (float angle = sweep; angle < 360f;)
            {
                float next = Mathf.Min(angle + 5f, 360f);
                next = IncludeCorner(angle, next, cornerAngle);
                next = IncludeCorner(angle, next, 180f - cornerAngle);
                next = IncludeCorner(angle, next, 180f + cornerAngle);
                next = IncludeCorner(angle, next, 360f - cornerAngle);
                AddRay(mesh, rect, next);
                // Vertex 0 is the centre, and each triangle joins it to the previous border point
                // and the one just added.
                int outer = mesh.currentVertCount - 1;
                mesh.AddTriangle(0, outer - 1, outer);
                angle = next;
            }
        }

        private static float IncludeCorner(float angle, float next, float corner) => corner > angle && corner < next ? corner : next;

        /// <summary>
        /// Finds the border point in a direction by taking the shorter of the distances to the
        /// vertical and horizontal edges. The near-zero checks skip an edge the ray runs parallel
        /// to, and the diagonal length bounds the result.
        /// </summary>
        void AddRay(VertexHelper mesh, Rect rect, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            var normal = new Vector2(Mathf.Sin(radians), Mathf.Cos(radians)).normalized;
            float distance = rect.size.magnitude;
            if (Mathf.Abs(normal.x) > .000001f) distance = Mathf.Min(distance, rect.width * .5f / Mathf.Abs(normal.x));
            if (Mathf.Abs(normal.y) > .000001f) distance = Mathf.Min(distance, rect.height * .5f / Mathf.Abs(normal.y));
            mesh.AddVert(rect.center + normal * distance, color, Vector4.zero);
        }
    }
}
