// Stand-in for the engine's UI packages (UnityEngine.UI, UnityEngine.EventSystems): graphics
// that rebuild their vertices when dirty, images, masks, the canvas scaler and the event system.
// Nothing is drawn. Written from what src/, the host example and the tests call.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color color;
        public Vector2 uv0;
        public static UIVertex simpleVert => new UIVertex { color = Color.white };
    }

    public class VertexHelper
    {
        // Only the vertex count is read; nothing is drawn.
        readonly List<UIVertex> verts = new List<UIVertex>();
        public int currentVertCount => verts.Count;
        public void Clear() => verts.Clear();
        public void AddVert(UIVertex v) => verts.Add(v);
        /// <summary>
        /// This stub drops the triangle indices, while Unity stores them for the mesh. Only the
        /// vertex count survives a rebuild.
        /// </summary>
        public void AddTriangle(int a, int b, int c) { }
    }

    public abstract class Graphic : MonoBehaviour
    {
        protected static Texture2D s_WhiteTexture = new Texture2D(4, 4) { name = "UnityWhite" };
        Color tint = Color.white;
        internal bool dirty = true;
        internal override bool NeedsRect => true;

        /// <summary>
        /// In this stub, setting the colour always marks the graphic dirty, even when the value is
        /// unchanged. Unity marks it dirty only when the colour actually changes.
        /// </summary>
        public Color color { get => tint; set { tint = value; SetAllDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public virtual Texture mainTexture => s_WhiteTexture;
        /// <summary>How many vertices the last rebuild produced.</summary>
        public int vertexCount { get; private set; }

        public void SetAllDirty() => dirty = true;

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            vertexCount = vh.currentVertCount;
            dirty = false;
        }

        /// <summary>A plain quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            foreach (var p in new[] { r.min, new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax), new Vector2(r.xMax, r.yMin) })
                vh.AddVert(new UIVertex { position = p, color = tint });
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get; set; } = 1f;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public override Texture mainTexture => sprite != null ? sprite.texture : s_WhiteTexture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture != null ? texture : s_WhiteTexture;
    }

    /// <summary>Clips its children's graphics to its rect.</summary>
    public class RectMask2D : MonoBehaviour
    {
        internal override bool NeedsRect => true;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        /// <summary>Blends the width and height ratios to the reference in log space.</summary>
        internal float Factor()
        {
            double w = Math.Log(Screen.width / referenceResolution.x, 2), h = Math.Log(Screen.height / referenceResolution.y, 2);
            return (float)Math.Pow(2, w + (h - w) * matchWidthOrHeight);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void Awake() => current = this;
    }
}
