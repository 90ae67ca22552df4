// Drawing or copying the little hollow cursor arrow used by REPO's own menus.
// REPO's cursor is copied piece by piece into our own Canvas: UI images and
// sprites as images, meshes as a real mesh when the source mesh is readable,
// otherwise as a textured image standing in for it. When nothing can be
// copied, a plain arrow drawn here is used instead. Which input is active is
// worked out by looking for use of the mouse or the gamepad.

using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MapSelector
{
    // One hovering, non-interactive copy of REPO's own menu cursor —
    // shown whenever the mouse is in use and hidden otherwise.
    internal sealed class GameCursor
    {
        /// <summary>
        /// Cursor positions are local points in this rect, and every scale set on the holder is
        /// relative to it.
        /// </summary>
        private readonly RectTransform root;  // MenuUI's rect; slots are sized in its units.
        private readonly Canvas canvas;       // Our canvas — carries the screen scale factor.
        private RectTransform holder;
        private bool built, fallback;         // Fallback: the plain arrow.
        private int attempts;
        private float nextAttempt;
        private static Texture2D fallbackTex;

        private bool usingMouse = true;       // Which device is active.

        public GameCursor(RectTransform root, Canvas canvas) { this.root = root; this.canvas = canvas; }

        /// <summary>Called each time the menu opens, so the cursor starts out
        /// matching the game's input mode at opening time.</summary>
        public void OnOpen()
        {
            // If the game's input mode can't be read, the cursor starts out following the mouse.
            try { usingMouse = SemiFunc.InputMode() == InputModes.KeyboardMouse; }
            catch (Exception) { usingMouse = true; }
        }

        public void Hide()
        {
            if (holder != null && holder.gameObject.activeSelf) holder.gameObject.SetActive(false);
        }

        private static readonly FieldInfo HudRectField =
            AccessTools.Field(typeof(HUDCanvas), "rect");

        /// <summary>Screen pixels per HUDCanvas unit, measured from the HUD's
        /// overlay image when possible, otherwise from the screen height.
        /// Vector2.one if HUDCanvas isn't there.</summary>
        private Vector2 HudUnitToScreenPixels()
        {
            try
            {
                // The HUD's own "rect" field is preferred, and its RectTransform component is used
                // when that field is missing or null.
                RectTransform hudRect = null;
                var c = HUDCanvas.instance;
                if (c != null && HudRectField != null) hudRect = HudRectField.GetValue(c) as RectTransform;
                if (hudRect == null && c != null) hudRect = c.GetComponent<RectTransform>();
                var rtm = RenderTextureMain.instance;
                var overlayRaw = rtm != null ? rtm.overlayRawImage : null;
                if (hudRect != null && overlayRaw != null && hudRect.rect.width > 0 && hudRect.rect.height > 0)
                {
                    var c4 = new Vector3[4];
                    overlayRaw.rectTransform.GetWorldCorners(c4);
                    // An overlay canvas maps world to screen without a camera, so null is passed
                    // for it.
                    var cam = overlayRaw.canvas == null || overlayRaw.canvas.renderMode == RenderMode.ScreenSpaceOverlay
                        ? null : overlayRaw.canvas.worldCamera;
                    // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so
                    // corners 0 and 2 span the whole image.
                    var bl = RectTransformUtility.WorldToScreenPoint(cam, c4[0]);
                    var tr = RectTransformUtility.WorldToScreenPoint(cam, c4[2]);
                    float px = Mathf.Abs(tr.x - bl.x), py = Mathf.Abs(tr.y - bl.y);
                    // A collapsed or off-screen image gives no usable ratio, so the screen height
                    // is used instead.
                    if (px > 1 && py > 1)
                        return new Vector2(px / hudRect.rect.width, py / hudRect.rect.height);
                }
                if (hudRect != null && hudRect.rect.height > 0)
                {
                    // For example, a 1080-pixel screen over a 360-unit-high HUD gives 3 pixels per
                    // unit on both axes.
                    float s = Screen.height / hudRect.rect.height;
                    return new Vector2(s, s);
                }
            }
            catch (Exception) { /* HUDCanvas not present */ }
            return Vector2.one;
        }

        public void Tick()
        {
            // After a failed attempt, nextAttempt is one second ahead, so retries are spaced out
            // rather than run every frame.
            if (!built && Time.unscaledTime >= nextAttempt) Build();
            if (holder == null) return;

            var mouse = Mouse.current;
            TrackDevice(mouse);

            // With no mouse device there is no position to follow, so the cursor stays hidden
            // whatever the input mode.
            bool show = mouse != null && usingMouse;
            if (holder.gameObject.activeSelf != show) holder.gameObject.SetActive(show);
            if (!show) return;

            // Moving the holder to last place among root's children draws the cursor above the
            // rest of the menu.
            holder.SetAsLastSibling();
            // A null camera assumes our canvas is screen-space overlay; p comes out in root's
            // local units.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(root, mouse.position.ReadValue(), null, out var p);
            holder.localPosition = new Vector3(p.x, p.y, 0f);
            // The fallback arrow is already sized in our canvas's units, so it takes no HUD
            // scaling.
            if (fallback) { holder.localScale = Vector3.one; return; }

            // REPO sizes this cursor in HUD-canvas units, which are much
            // smaller than the screen pixels our own canvas speaks, so left
            // bare it's a dot. Scaling our canvas's pixels to the HUD's ratio
            // brings it to the same size as on the HUD.
            var u = HudUnitToScreenPixels();
            // A zero scale factor would divide by zero below, so it counts as 1.
            float sf = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;

            // For example, 3 HUD pixels per unit on a canvas with scale factor 1.5 gives a holder
            // scale of 2.
            holder.localScale = new Vector3(u.x / sf, u.y / sf, 1f);
        }

        /// <summary>Sized and hot-spotted for a sprite's own pixel measurements.</summary>
        private void CopySprite(SpriteRenderer sr, Matrix4x4 m)
        {
            var spr = sr.sprite;
            var rt = NewPart(sr.name, m);
            var px = spr.rect.size;
            // The pivot is normalised to 0..1, for example a (16, 48) pivot on a 32×48 sprite
            // gives (0.5, 1). Max(1) guards against an empty rect.
            rt.pivot = new Vector2(spr.pivot.x / Mathf.Max(1, px.x), spr.pivot.y / Mathf.Max(1, px.y));
            // Size is in sprite world units, so 100 pixels at 100 pixels per unit gives 1.
            rt.sizeDelta = px / Mathf.Max(1e-4f, spr.pixelsPerUnit);
            var s = rt.localScale;
            // Flips are carried over as negative scale on top of what the transform chain gave.
            if (sr.flipX) s.x = -s.x;
            if (sr.flipY) s.y = -s.y;
            rt.localScale = s;
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = spr;
            img.color = sr.color;
            img.raycastTarget = false;
        }

        /// <summary>Which device is active, going by what the player just did.
        /// Pressing an ordinary key changes nothing.</summary>
        private void TrackDevice(Mouse mouse)
        {
            if (mouse != null)
            {
                var d = mouse.delta.ReadValue();
                // The mouse is checked first, so if both devices are used in the same frame the
                // mouse wins. Movement must exceed 1 pixel and scroll 0.1 to count.
                if (d.sqrMagnitude > 1f || mouse.leftButton.wasPressedThisFrame
                    || mouse.rightButton.wasPressedThisFrame || mouse.scroll.ReadValue().sqrMagnitude > 0.01f)
                { usingMouse = true; return; }
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                var stick = pad.leftStick.ReadValue();
                // Stick or d-pad must pass half deflection (0.25 squared), so resting drift
                // doesn't hide the cursor.
                if (stick.sqrMagnitude > 0.25f || pad.dpad.ReadValue().sqrMagnitude > 0.25f
                    || pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame
                    || pad.startButton.wasPressedThisFrame) usingMouse = false;
            }
        }

        /// <summary>Copy REPO's menu cursor into a fresh holder, or fall back to the
        /// plain arrow. While REPO's cursor is missing, tries again each second, up to
        /// five times.</summary>
        private void Build()
        {
            var src = MenuCursor.instance;
            // Any parts left from an earlier attempt, including its fallback arrow, are thrown
            // away before copying again.
            ResetHolder();
            int parts = 0;
            if (src != null)
            {
                try { parts = CopyVisuals(src.transform); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not copy REPO's menu cursor: " + e.Message);
                    parts = 0;
                    // A failure partway through leaves some parts copied, so the holder is emptied
                    // again before the arrow goes in.
                    ResetHolder();
                }
            }
            if (parts > 0)
            {
                fallback = false;
                built = true;
                Plugin.Log.LogInfo("Using REPO's menu cursor (" + parts + " part(s)).");
                return;
            }
            // The arrow goes up on every failed attempt, so something shows while REPO's cursor is
            // still awaited.
            MakeFallbackArrow();
            fallback = true;
            attempts++;
            nextAttempt = Time.unscaledTime + 1f;
            // If REPO's cursor exists but yields no copyable parts, retrying won't change that, so
            // it stops at once. Otherwise it stops after five tries.
            if (src != null || attempts >= 5)
            {
                built = true;
                Plugin.Log.LogWarning("REPO's menu cursor could not be copied; using a simple arrow instead.");
            }
        }

        /// <summary>(Re)create an empty holder, tearing down the previous one and
        /// everything in it.</summary>
        private void ResetHolder()
        {
            // Destroy takes effect at the end of the frame, so the old holder stays until then.
            if (holder != null) UnityEngine.Object.Destroy(holder.gameObject);
            var go = new GameObject("GameCursor", typeof(RectTransform));
            // The holder takes root's layer so the same canvas and camera draw it.
            go.layer = root.gameObject.layer;
            holder = (RectTransform)go.transform;
            holder.SetParent(root, false);
            holder.anchorMin = holder.anchorMax = new Vector2(0.5f, 0.5f);
            holder.pivot = new Vector2(0.5f, 0.5f);
            holder.sizeDelta = Vector2.zero;
            var cg = go.AddComponent<CanvasGroup>();   // Hover, not input.
            cg.blocksRaycasts = false;
            cg.interactable = false;
            // The holder starts hidden, and Tick shows it when the mouse is in use.
            go.SetActive(false);
        }

        private int CopyVisuals(Transform src)
        {
            int n = 0;
            // The first child is let through even when inactive (see ActiveUpTo).
            var meshChild = src.childCount > 0 ? src.GetChild(0) : null;
            var names = new List<string>();
            // Only the source's rotation is kept. Its position and scale are dropped, so the copy
            // centres on the mouse and takes its size from Tick.
            var rootLocal = Matrix4x4.TRS(Vector3.zero, src.localRotation, Vector3.one);
            // includeInactive: ActiveUpTo decides, letting the first child through even when hidden.
            foreach (var t in src.GetComponentsInChildren<Transform>(true))
            {
                if (!ActiveUpTo(t, src, meshChild)) continue;
                var m = rootLocal * ChainToRoot(t, src);
                var g = t.GetComponent<Graphic>();
                // Each transform gives at most one part, checked in the order UI graphic, sprite,
                // then mesh.
                if (g != null && g.enabled) { if (CopyGraphic(g, m)) { n++; names.Add(t.name + ":" + g.GetType().Name); } continue; }
                var sr = t.GetComponent<SpriteRenderer>();
                if (sr != null && sr.enabled && sr.sprite != null) { CopySprite(sr, m); n++; names.Add(t.name + ":Sprite"); continue; }
                var mf = t.GetComponent<MeshFilter>();
                var mr = t.GetComponent<MeshRenderer>();
                if (mf != null && mr != null && mr.enabled && mf.sharedMesh != null && CopyMesh(mf.sharedMesh, mr, m)) { n++; names.Add(t.name + ":Mesh"); }
            }
            Plugin.Log.LogInfo("Menu cursor parts: " + (names.Count > 0 ? string.Join(", ", names.ToArray()) : "(none)"));
            return n;
        }

        /// <summary>Whether t and all its parents below src are active; meshChild
        /// counts as active either way.</summary>
        private static bool ActiveUpTo(Transform t, Transform src, Transform meshChild)
        {
            // src itself is never checked, so the copy works even while REPO's cursor is hidden.
            for (var cur = t; cur != null && cur != src; cur = cur.parent)
                if (!cur.gameObject.activeSelf && cur != meshChild) return false;
            return true;
        }

        /// <summary>t's local transform relative to src.</summary>
        private static Matrix4x4 ChainToRoot(Transform t, Transform src)
        {
            var m = Matrix4x4.identity;
            for (var cur = t; cur != null && cur != src; cur = cur.parent)
                m = Matrix4x4.TRS(cur.localPosition, cur.localRotation, cur.localScale) * m;
            return m;
        }

        /// <summary>A new child of the holder, placed, turned and scaled by m.</summary>
        private RectTransform NewPart(string name, Matrix4x4 m)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = holder.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(holder, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // Columns 0 to 2 are the scaled axes and column 3 the position; axis lengths become
            // the scale.
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            rt.localPosition = m.GetColumn(3);
            // The rotation is rebuilt from the forward and up axes, and identity is used when
            // either has collapsed to zero.
            rt.localRotation = z.sqrMagnitude > 1e-10f && y.sqrMagnitude > 1e-10f ? Quaternion.LookRotation(z, y) : Quaternion.identity;
            float sz = z.magnitude;
            rt.localScale = new Vector3(x.magnitude, y.magnitude, sz > 0f ? sz : 1f);
            return rt;
        }

        private bool CopyGraphic(Graphic g, Matrix4x4 m)
        {
            var img = g as Image;
            var raw = g as RawImage;
            // Only Image and RawImage are copied; any other Graphic, such as text, counts as no
            // part.
            if (img == null && raw == null) return false;
            if (img != null && img.sprite == null) return false;
            if (raw != null && raw.texture == null) return false;
            var srcRt = g.rectTransform;
            var rt = NewPart(g.name, m);
            rt.pivot = srcRt.pivot;
            // rect.size is the real drawn size, while sizeDelta would depend on the source's
            // anchors.
            rt.sizeDelta = srcRt.rect.size;
            if (img != null)
            {
                var copy = rt.gameObject.AddComponent<Image>();
                copy.sprite = img.sprite;
                copy.type = img.type;
                copy.preserveAspect = img.preserveAspect;
                copy.fillCenter = img.fillCenter;
                copy.fillMethod = img.fillMethod;
                copy.fillAmount = img.fillAmount;
                copy.fillOrigin = img.fillOrigin;
                copy.fillClockwise = img.fillClockwise;
                copy.color = img.color;
                copy.raycastTarget = false;
            }
            else
            {
                var copy = rt.gameObject.AddComponent<RawImage>();
                copy.texture = raw.texture;
                copy.uvRect = raw.uvRect;
                copy.color = raw.color;
                copy.raycastTarget = false;
            }
            return true;
        }

        /// <summary>A readable mesh is rebuilt as a UI mesh; otherwise its texture
        /// stands in for it, sized to the mesh's bounds.</summary>
        private bool CopyMesh(Mesh mesh, MeshRenderer mr, Matrix4x4 m)
        {
            var mat = mr.sharedMaterial;
            var color = Color.white;
            Texture tex = null;
            if (mat != null)
            {
                // _Color is read first, then _BaseColor; white is used when neither exists.
                if (mat.HasProperty("_Color")) color = mat.color;
                else if (mat.HasProperty("_BaseColor")) color = mat.GetColor("_BaseColor");
                if (mat.HasProperty("_MainTex")) tex = mat.mainTexture;
            }
            // MeshGraphic reads vertices on the CPU, which needs a readable mesh.
            if (mesh.isReadable)
            {
                var rt = NewPart(mr.name, m);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = Vector2.zero;
                var mg = rt.gameObject.AddComponent<MeshGraphic>();
                mg.raycastTarget = false;
                mg.Setup(mesh, tex, color);
                return true;
            }
            if (tex != null)
            {
                var b = mesh.bounds;
                // The image is moved to the centre of the mesh bounds so it covers where the mesh
                // drew. Depth is dropped.
                var rt = NewPart(mr.name, m * Matrix4x4.Translate(b.center));
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(b.size.x, b.size.y);
                var raw = rt.gameObject.AddComponent<RawImage>();
                raw.texture = tex;
                raw.color = color;
                raw.raycastTarget = false;
                return true;
            }
            return false;
        }

        private void MakeFallbackArrow()
        {
            // The arrow texture is static, so it is drawn once and shared by every GameCursor.
            if (fallbackTex == null) fallbackTex = DrawArrow(32, 48);
            var go = new GameObject("Arrow", typeof(RectTransform));
            go.layer = holder.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(holder, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);   // Hot spot at the tip.
            rt.sizeDelta = new Vector2(30f, 45f);
            rt.localPosition = Vector3.zero;
            var raw = go.AddComponent<RawImage>();
            raw.texture = fallbackTex;
            raw.raycastTarget = false;
        }

        /// <summary>A white arrow with a dark outline, tip at the top left.</summary>
        private static Texture2D DrawArrow(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var poly = new[]
            {
                new Vector2(1f, 1f), new Vector2(1f, 40f), new Vector2(11f, 31f), new Vector2(18f, 46f),
                new Vector2(24f, 43f), new Vector2(17f, 29f), new Vector2(29f, 29f)
            };
            var fill = Color.white;
            var outline = new Color(0.05f, 0.05f, 0.06f, 1f);
            var clear = Color.clear;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Samples are taken at pixel centres.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    var col = clear;
                    if (Inside(poly, p))
                        col = Inside(poly, p + new Vector2(2f, 0f)) && Inside(poly, p - new Vector2(2f, 0f))
                            && Inside(poly, p + new Vector2(0f, 2f)) && Inside(poly, p - new Vector2(0f, 2f)) ? fill : outline;
                    // The polygon's y grows downward and texture rows grow upward, so rows are
                    // flipped and the tip at (1, 1) ends up top left.
                    tex.SetPixel(x, h - 1 - y, col);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>Even-odd point-in-polygon test.</summary>
        private static bool Inside(Vector2[] poly, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // An edge is only tested when its ends lie on opposite sides of p.y, so its two y
                // values differ and the division can't be by zero.
                if (poly[i].y > p.y != poly[j].y > p.y
                    && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }
    }

    /// <summary>A UI graphic that draws a mesh's vertices flattened onto the canvas plane.</summary>
    internal sealed class MeshGraphic : MaskableGraphic
    {
        private Mesh src;
        private Texture tex;
        private Color tint = Color.white;

        public void Setup(Mesh mesh, Texture texture, Color color)
        {
            src = mesh;
            tex = texture;
            tint = color;
            SetAllDirty();
        }

        /// <summary>
        /// Without a texture the UI white texture is used, so only vertex colour and tint show.
        /// </summary>
        public override Texture mainTexture => tex != null ? tex : s_WhiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (src == null) return;
            var verts = src.vertices;
            var colors = src.colors;
            var uvs = src.uv;
            var tris = src.triangles;
            int count = verts.Length;
            // Empty meshes and meshes over 65000 vertices draw nothing.
            if (count == 0 || count > 65000) return;
            bool hasColors = colors != null && colors.Length == count;
            bool hasUv = uvs != null && uvs.Length == count;
            for (int i = 0; i < count; i++)
            {
                var v = UIVertex.simpleVert;
                v.position = new Vector3(verts[i].x, verts[i].y, 0f);
                // Mesh vertex colours are multiplied by the material colour. When the colour count
                // doesn't match the vertex count, only the material colour is used.
                v.color = hasColors ? colors[i] * tint : tint;
                v.uv0 = hasUv ? uvs[i] : Vector2.zero;
                vh.AddVert(v);
            }
            // Leftover indices that don't make a full triangle are ignored.
            for (int i = 0; i + 2 < tris.Length; i += 3)
                vh.AddTriangle(tris[i], tris[i + 1], tris[i + 2]);
        }
    }
}
