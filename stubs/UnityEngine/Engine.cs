// Stand-in for the Unity engine, which cannot be had here: objects, components and RectTransform
// geometry, with the screen, clock and mouse set by the host. There is no renderer: nothing is
// drawn to pixels. Only the members that the HUD, its tests and the host example call are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Unity destroys at the end of the frame; the stand-in destroys at once.
        /// </summary>
        public static void Destroy(Object obj) { obj?.Destroyed(); }

        /// <summary>
        /// The stand-in loads no scenes, so every object already outlives them.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Destroyed() { }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)AddComponent(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            activeSelf = value;
            if (!wasActive && activeInHierarchy) Activated();
        }

        /// <summary>
        /// The enabled Behaviours here and below that become active get the engine's OnEnable.
        /// </summary>
        void Activated()
        {
            foreach (Component component in components) if (component is Behaviour behaviour && behaviour.enabled) behaviour.Enabled();
            foreach (Transform child in transform.children) if (child.gameObject.activeSelf) child.gameObject.Activated();
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components) if (component is T found) return found;
            return default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// A MonoBehaviour's Awake runs as it is added.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour) component.Call("Awake");
            return component;
        }

        /// <summary>
        /// Calls the method, of any visibility and without arguments, on every MonoBehaviour here.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray()) if (component is MonoBehaviour) component.Call(methodName);
        }

        public static GameObject Find(string name) => All.Find(found => found.name == name && found.activeInHierarchy);

        /// <summary>
        /// Runs OnDestroy on its MonoBehaviours, destroys its children and leaves its parent.
        /// </summary>
        internal override void Destroyed()
        {
            if (!All.Remove(this)) return;
            foreach (Component component in components.ToArray()) if (component is MonoBehaviour) component.Call("OnDestroy");
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroyed();
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                bool wasEnabled = isEnabled;
                isEnabled = value;
                if (value && !wasEnabled) Enabled();
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// What the engine's own OnEnable does: a Graphic marks itself dirty.
        /// </summary>
        internal virtual void Enabled() { }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// Position, rotation and scale follow the parent chain through System.Numerics matrices, which
    /// take row vectors: a point goes through the local matrix, then its parent's.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Local values are kept, as worldPositionStays false asks; the HUD passes nothing else.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        internal virtual Vector3 localPosition { get; set; }

        internal virtual N.Matrix4x4 LocalMatrix =>
            N.Matrix4x4.CreateScale(ToNumerics(localScale)) * N.Matrix4x4.CreateFromQuaternion(ToNumerics(localRotation)) * N.Matrix4x4.CreateTranslation(ToNumerics(localPosition));
        internal N.Matrix4x4 WorldMatrix => parent == null ? LocalMatrix : LocalMatrix * parent.WorldMatrix;

        public Vector3 TransformPoint(Vector3 position) => FromNumerics(N.Vector3.Transform(ToNumerics(position), WorldMatrix));

        public Vector3 position
        {
            set
            {
                N.Matrix4x4 inverse = N.Matrix4x4.Identity;
                if (parent != null) N.Matrix4x4.Invert(parent.WorldMatrix, out inverse);
                localPosition = FromNumerics(N.Vector3.Transform(ToNumerics(value), inverse));
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : FromNumerics(N.Quaternion.Concatenate(ToNumerics(localRotation), ToNumerics(parent.rotation)));
            set => localRotation = parent == null ? value : FromNumerics(N.Quaternion.Concatenate(ToNumerics(value), N.Quaternion.Inverse(ToNumerics(parent.rotation))));
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        static N.Vector3 ToNumerics(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        static Vector3 FromNumerics(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        static N.Quaternion ToNumerics(Quaternion q) => new N.Quaternion(q.x, q.y, q.z, q.w);
        static Quaternion FromNumerics(N.Quaternion q) => new Quaternion { x = q.X, y = q.Y, z = q.Z, w = q.W };
    }

    /// <summary>
    /// anchoredPosition places the pivot relative to the anchor point, which lies between the anchors
    /// on the parent's rect as the pivot lies within this rect.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; }
        public Vector3 anchoredPosition3D { get; set; }

        public Vector2 anchoredPosition
        {
            get => anchoredPosition3D;
            set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z);
        }

        /// <summary>
        /// A screen-space overlay root canvas covers the screen at its scaleFactor, whatever its own
        /// values say, so its world units are screen pixels.
        /// </summary>
        Canvas Overlay
        {
            get
            {
                Canvas canvas = parent == null ? gameObject.GetComponent<Canvas>() : null;
                return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas : null;
            }
        }

        Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : new Rect();

        Vector2 AnchorPoint
        {
            get
            {
                Rect area = ParentRect;
                return new Vector2(area.x + area.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                                   area.y + area.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        public Rect rect
        {
            get
            {
                Canvas overlay = Overlay;
                if (overlay != null) return new Rect(-Screen.width / 2f / overlay.scaleFactor, -Screen.height / 2f / overlay.scaleFactor, Screen.width / overlay.scaleFactor, Screen.height / overlay.scaleFactor);
                Rect area = ParentRect;
                var size = new Vector2(area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 localPosition
        {
            get { Vector2 anchor = AnchorPoint; return new Vector3(anchor.x + anchoredPosition3D.x, anchor.y + anchoredPosition3D.y, anchoredPosition3D.z); }
            set { Vector2 anchor = AnchorPoint; anchoredPosition3D = new Vector3(value.x - anchor.x, value.y - anchor.y, value.z); }
        }

        internal override N.Matrix4x4 LocalMatrix
        {
            get
            {
                Canvas overlay = Overlay;
                return overlay == null ? base.LocalMatrix : N.Matrix4x4.CreateScale(overlay.scaleFactor) * N.Matrix4x4.CreateTranslation(Screen.width / 2f, Screen.height / 2f, 0f);
            }
        }

        /// <summary>
        /// Bottom-left, top-left, top-right, bottom-right, in world space.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect area = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(area.xMin, area.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(area.xMin, area.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(area.xMax, area.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(area.xMax, area.yMin));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The stand-in's cameras draw world units one to a pixel, as a screen-space overlay does.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local) && rect.rect.Contains(local);

        /// <summary>
        /// Casts the screen point along z into the rect's plane; false when the plane is edge-on.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!N.Matrix4x4.Invert(rect.WorldMatrix, out N.Matrix4x4 inverse)) return false;
            N.Vector3 origin = N.Vector3.Transform(new N.Vector3(screenPoint.x, screenPoint.y, 0f), inverse);
            N.Vector3 direction = N.Vector3.TransformNormal(N.Vector3.UnitZ, inverse);
            if (Math.Abs(direction.Z) < 1e-6f) return false;
            N.Vector3 hit = origin - direction * (origin.Z / direction.Z);
            localPoint = new Vector2(hit.X, hit.Y);
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>
        /// Rebuilds every dirty Graphic that is active and enabled.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
            foreach (GameObject found in GameObject.All.ToArray())
                foreach (Component component in found.components)
                    if (component is UI.Graphic graphic && graphic.Dirty && graphic.isActiveAndEnabled) graphic.Rebuild();
        }
    }

    public sealed class CanvasGroup : Component
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Trilinear }
    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    /// <summary>
    /// The screen, clock and mouse are the host's to set.
    /// </summary>
    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }
}
