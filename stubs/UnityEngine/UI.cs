// Stand-in for Unity's UI (namespace UnityEngine.UI): graphics that build their meshes when the host
// calls Canvas.ForceUpdateCanvases(), masks and effects that only hold their values, and the canvas
// scaler's settings. Only the members that the HUD and the host example call are here.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        /// <summary>
        /// A new graphic is dirty, so the next canvas update builds it.
        /// </summary>
        bool dirty = true;
        Rect builtRect;
        Color colorValue = Color.white;

        /// <summary>
        /// The mesh of the last rebuild, read by the host in place of a renderer.
        /// </summary>
        public VertexHelper mesh { get; } = new VertexHelper();
        public Color color
        {
            get => colorValue;
            set
            {
                if (colorValue.Equals(value)) return;
                colorValue = value;
                SetVerticesDirty();
            }
        }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public virtual Texture mainTexture => null;

        /// <summary>
        /// The nearest canvas on this object or above it.
        /// </summary>
        public Canvas canvas
        {
            get
            {
                for (Transform parent = transform; parent != null; parent = parent.parent)
                {
                    var found = parent.GetComponent<Canvas>();
                    if (found != null) return found;
                }
                return null;
            }
        }

        public void SetVerticesDirty() { dirty = true; }

        /// <summary>
        /// Without a renderer there is no material to rebuild.
        /// </summary>
        public void SetMaterialDirty() { }

        public void SetAllDirty() { dirty = true; }

        internal override void Enabled() { SetAllDirty(); }

        /// <summary>
        /// The engine also marks the vertices dirty as the rect changes (size, anchors, pivot, or
        /// the parent's rect); the stand-in finds that change by comparing with the last build.
        /// </summary>
        internal bool Dirty => dirty || !builtRect.Equals(rectTransform.rect);

        /// <summary>
        /// A plain graphic is one quad over its rect.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect area = rectTransform.rect;
            vh.AddVert(new Vector3(area.xMin, area.yMin), color, Vector4.zero);
            vh.AddVert(new Vector3(area.xMin, area.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(area.xMax, area.yMax), color, Vector4.zero);
            vh.AddVert(new Vector3(area.xMax, area.yMin), color, Vector4.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            dirty = false;
            builtRect = rectTransform.rect;
            OnPopulateMesh(mesh);
        }
    }

    public class MaskableGraphic : Graphic { }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public sealed class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;

        public void Clear()
        {
            positions.Clear();
            indices.Clear();
        }

        /// <summary>
        /// Colours and texture coordinates have no renderer to reach, so only positions are kept.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector4 uv0) { positions.Add(position); }

        public void AddTriangle(int idx0, int idx1, int idx2) { indices.AddRange(new[] { idx0, idx1, idx2 }); }
    }

    public sealed class Mask : Component
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public sealed class RectMask2D : Component { }

    public sealed class Shadow : Component
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    /// <summary>
    /// Holds its settings; the HUD sets the canvas scaleFactor that they stand for itself.
    /// </summary>
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Vector2 referenceResolution { get; set; }
    }
}
