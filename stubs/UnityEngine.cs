// Stand-in for the game engine (UnityEngine): objects, components, the hierarchy with
// RectTransform geometry, the frame loop, canvases and assets. No renderer: a canvas is
// only geometry, which RectTransformUtility and the host's `screen` command read.
// Written from what src/, the host example and the tests call; not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object u ? this == u : Dead(this) && o is null;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// In this stub the object compares equal to null at once, because Engine.Destroy sets its
        /// flag immediately. Unity destroys it only after the current update loop. Engine.Frame
        /// still unlinks it from the lists at the end of the frame.
        /// </summary>
        public static void Destroy(Object o) => Engine.Destroy(o);
        /// <summary>
        /// Does nothing in this stub. Unity moves the root object into a scene that is kept across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
    }

    public class ScriptableObject : Object { }

    public struct Scene
    {
        readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() => valid;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.objects.Add(this);
            var t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            foreach (var c in components) if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public GameObject(string name) : this(name, new Type[0]) { }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        // Every object made at run time lives in the loaded scene.
        public Scene scene => new Scene(!destroyed);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub, and neither OnEnable nor OnDisable is called on the
        /// object's behaviours. Unity calls both.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            // A UI component makes its object's transform a RectTransform, as the engine does.
            if (c.NeedsRect && !(transform is RectTransform)) ReplaceTransform();
            components.Add(c);
            Engine.objects.Add(c);
            // In this stub Awake runs at once, even on an inactive object, and OnEnable is never
            // called. Unity defers Awake until the object is active and then calls OnEnable.
            Engine.Call(c, "Awake");
            return c;
        }

        void ReplaceTransform()
        {
            var old = transform;
            var rt = new RectTransform { gameObject = this };
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.children.AddRange(old.children);
            foreach (var child in rt.children) child.parentT = rt;
            if (old.parentT != null) old.parentT.children[old.GetSiblingIndex()] = rt;
            rt.parentT = old.parentT;
            components[0] = rt;
        }

        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        internal IEnumerable<Component> Live => components.Where(c => !c.destroyed);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal virtual bool NeedsRect => false;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Live.OfType<T>());
                foreach (var child in t.children.ToArray()) if (!child.destroyed) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag in this stub: changing it calls neither OnEnable nor OnDisable, as
        /// Unity would. Engine.Frame simply skips disabled behaviours.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 position;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public virtual Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get => position; set => position = value; }

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = TransformPoint(Vector3.zero);
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            // Only the world position is kept in this stub, and rotation and scale stay as local
            // values. Unity keeps the world rotation and scale as well.
            if (worldPositionStays) localPosition = p != null ? p.InverseTransformPoint(world) : world;
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        public bool IsChildOf(Transform t)
        {
            for (var cur = this; cur != null; cur = cur.parentT) if (cur == t) return true;
            return false;
        }

        internal virtual Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 localToWorldMatrix => parentT != null ? parentT.localToWorldMatrix * LocalMatrix : LocalMatrix;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = parentT != null ? parentT.InverseTransformPoint(world) : world;
            Matrix4x4 m = LocalMatrix;
            Vector3 s = new Vector3(((Vector3)m.GetColumn(0)).magnitude, ((Vector3)m.GetColumn(1)).magnitude, ((Vector3)m.GetColumn(2)).magnitude);
            Vector3 r = Quaternion.Inverse(localRotation) * (p - (Vector3)m.GetColumn(3));
            return new Vector3(r.x / s.x, r.y / s.y, s.z != 0f ? r.z / s.z : 0f);
        }
    }

    public sealed class RectTransform : Transform
    {
        float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        RectTransform ParentRect => parentT as RectTransform;

        // A canvas with no canvas above it covers the screen, scaled by its scale factor.
        Canvas RootCanvas => ParentRect == null ? gameObject.GetComponent<Canvas>() : null;

        public Rect rect
        {
            get
            {
                Canvas root = RootCanvas;
                Vector2 size = root != null
                    ? new Vector2(Screen.width, Screen.height) / root.scaleFactor
                    : Vector2.Scale(ParentRect != null ? ParentRect.rect.size : Vector2.zero, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference
        {
            get
            {
                Rect p = ParentRect.rect;
                return p.min + Vector2.Scale(p.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (RootCanvas != null) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                if (ParentRect == null) return base.localPosition;
                Vector2 p = AnchorReference + anchoredPosition;
                return new Vector3(p.x, p.y, z);
            }
            set
            {
                if (ParentRect == null) { base.localPosition = value; return; }
                anchoredPosition = (Vector2)value - AnchorReference;
                z = value.z;
            }
        }

        public override Vector3 localScale
        {
            get { Canvas root = RootCanvas; return root != null ? Vector3.one * root.scaleFactor : base.localScale; }
            set => base.localScale = value;
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    /// <summary>Screen-space overlay canvases: world space is screen pixels, so no camera is used.</summary>
    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            ScreenPointToLocalPointInRectangle(rect, screenPoint, null, out Vector2 local);
            return rect.rect.Contains(local);
        }

        /// <summary>
        /// In this stub the camera is ignored and the result is always true. Unity projects through
        /// a given camera and returns false when the screen point misses the rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        /// <summary>
        /// Returns the world point unchanged and ignores the camera in this stub. Unity projects
        /// through the camera when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }

    public sealed class Canvas : Behaviour
    {
        float factor = 1f;
        internal override bool NeedsRect => true;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get
            {
                var s = GetComponent<CanvasScaler>();
                return s != null && s.uiScaleMode == CanvasScaler.ScaleMode.ScaleWithScreenSize ? s.Factor() : factor;
            }
            set => factor = value;
        }

        /// <summary>Rebuilds every graphic marked dirty, as the engine does before drawing.</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var g in Engine.objects.OfType<Graphic>().Where(g => g.dirty && !g.destroyed).ToList()) g.Rebuild();
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public sealed class Camera : Behaviour { }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   :       Game] " + message);
    }

    public static class Resources
    {
        /// <summary>
        /// Only game objects and components are added to Engine.objects, so textures, sprites,
        /// meshes and materials are never found here. Unity also returns loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.objects.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    /// <summary>
    /// The frame loop that the host example and the tests drive: each Frame advances time by 1/60 s,
    /// runs Start once and then Update on every enabled behaviour whose object is active, rebuilds
    /// dirty graphics, removes destroyed objects and clears the devices' per-frame input.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;
        internal static readonly List<Object> objects = new List<Object>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            if (!(c is MonoBehaviour)) return;
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  :       Game] " + e.InnerException); }
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.unscaledTime += FrameTime;
            foreach (var b in objects.OfType<MonoBehaviour>().ToList())
            {
                if (b.destroyed || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (started.Add(b)) Call(b, "Start");
                Call(b, "Update");
            }
            Canvas.ForceUpdateCanvases();
            foreach (var o in doomed)
            {
                objects.Remove(o);
                if (o is GameObject go && go.transform.parentT != null) go.transform.parentT.children.Remove(go.transform);
            }
            doomed.Clear();
            InputSystem.InputDevice.EndFrame();
        }

        internal static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            o.destroyed = true;
            doomed.Add(o);
            if (o is GameObject go)
            {
                foreach (var c in go.components) Destroy(c);
                foreach (var child in go.transform.children) Destroy(child.gameObject);
            }
        }
    }

    // ---------------------------------------------------------------- assets

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>Nothing is drawn, so pixels that are set are not kept.</summary>
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
        }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite
        {
            texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture.name
        };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public bool isReadable { get; private set; } = true;
        public void UploadMeshData(bool markNoLongerReadable) => isReadable = !markNoLongerReadable;

        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                float Min(Func<Vector3, float> f) => vertices.Min(f);
                float Max(Func<Vector3, float> f) => vertices.Max(f);
                var lo = new Vector3(Min(v => v.x), Min(v => v.y), Min(v => v.z));
                var hi = new Vector3(Max(v => v.x), Max(v => v.y), Max(v => v.z));
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    /// <summary>A material holds the shader properties that were set on it.</summary>
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public bool HasProperty(string name) => props.ContainsKey(name);
        public Color GetColor(string name) => props.TryGetValue(name, out var c) ? (Color)c : Color.black;
        public void SetColor(string name, Color c) => props[name] = c;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => props.TryGetValue("_MainTex", out var t) ? (Texture)t : null; set => props["_MainTex"] = value; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }
}
