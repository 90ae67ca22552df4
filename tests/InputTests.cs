/*
 * Drives the game harness through Game's Reset, Do, Screen and Footer helpers to check how the map
 * selector handles input. Gameplay keys are blocked while the selector is open and for a short
 * settling time after it closes. The game's menu cursor is copied part by part and drawn at the
 * mouse, or replaced by a plain arrow when no cursor exists. Each test calls Reset first so
 * earlier state does not carry over, and tests that swap MenuCursor.instance restore it in
 * finally.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static MapSelector.Tests.Game;

namespace MapSelector.Tests
{
    public class InputTests
    {
        [Fact]
        public void GameSeesNoInputWhileTheSelectorIsOpen()
        {
            Reset();
            // With the selector closed, E reaches gameplay, so its later absence comes from the
            // selector and not from the harness.
            Assert.Contains("gameplay input: Interact", Do("key E"));
            Do("key F4");
            Assert.DoesNotContain("gameplay input", Do("key E", "key W", "scroll 1"));
            Assert.DoesNotContain("gameplay input", Do("key Escape", "key E"));   // within the 0.15 s
            // Nine frames after closing, E reaches gameplay again, so the block ends with the
            // settling time.
            Assert.Contains("gameplay input: Interact", Do("frames 9", "key E"));
        }

        [Fact]
        public void BlockStaysOnWhenTheSelectorReopensWhileSettling()
        {
            Reset();
            // Escape closes the selector and Single Player's start reopens it inside the settling
            // window; twelve frames later the block must still hold because the selector is open
            // again.
            Do("key F4", "key Escape", "singleplayer", "frames 12");
            Assert.DoesNotContain("gameplay input", Do("key E"));
        }

        [Fact]
        public void SelectorDrawsTheGamesCursorAtTheMouse()
        {
            // CursorLog holds what the plugin logged when it copied the game's cursor at start-up:
            // the Arrow part is a mesh and the Outline part is an image.
            Assert.Contains("Menu cursor parts: Arrow Mesh:Mesh, Outline:Image", CursorLog);
            Reset();
            Do("key F4", "mouse 1000 700");
            var screen = Screen();
            // The mesh bounds collapse to the mouse point, while the outline image spans 24 by 36
            // pixels around it, from 988 to 1012 and 682 to 718.
            Assert.Contains(screen, l => l.Contains("mesh 3 vertices, scale 3 [1000,700 1000,700]"));
            Assert.Contains(screen, l => l.Contains("image sprite Cursor Outline [988,682 1012,718]"));
            Do("mouse 400 300");
            Assert.Contains(Screen(), l => l.Contains("mesh 3 vertices, scale 3 [400,300 400,300]"));
            // A gamepad press hides the cursor; the following steps check how much mouse or stick
            // movement brings it back or hides it again.
            Do("pad left");
            Assert.DoesNotContain(Screen(), l => l.Contains("mesh"));
            Do("mouse 401 300");
            Assert.DoesNotContain(Screen(), l => l.Contains("mesh"));   // a one-pixel move is not use
            // A move of three pixels from where the pad took over counts as mouse use and shows
            // the cursor again.
            Do("mouse 403 300");
            Assert.Contains(Screen(), l => l.Contains("mesh"));
            Do("pad stick 0.4 0");
            Assert.Contains(Screen(), l => l.Contains("mesh"));         // resting drift is not use
            // A stick push of 0.55 hides the cursor, and releasing the stick afterwards does not
            // bring it back.
            Do("pad stick 0.55 0", "pad stick 0 0");
            Assert.DoesNotContain(Screen(), l => l.Contains("mesh"));
            Assert.Equal("Random", Footer());
        }

        /// <summary>Opens a new selector once it has seen the current level.</summary>
        static void Open(MapSelectorUI ui)
        {
            Do("frames 1");
            ui.OpenForStart("Test", null);
        }

        [Fact]
        public void CursorCopyTakesImageThenSpriteThenMesh()
        {
            // Builds a MenuCursor with four children: one with both Image and SpriteRenderer, one
            // with only a sprite, one mesh whose data becomes unreadable, and a text label that is
            // not a cursor part.
            var cursor = new GameObject("Test Cursor").AddComponent<MenuCursor>();
            GameObject Part(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(cursor.transform, false);
                return go;
            }
            var sprite = Sprite.Create(new Texture2D(4, 4) { name = "Dot" }, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            var both = Part("Both");
            both.AddComponent<Image>().sprite = sprite;
            both.AddComponent<SpriteRenderer>().sprite = sprite;
            Part("Sprite").AddComponent<SpriteRenderer>().sprite = sprite;
            var mesh = new Mesh { vertices = new[] { new Vector3(-2, -1, 0), new Vector3(2, 1, 0) } };
            // UploadMeshData(true) releases the CPU copy of the mesh, so the copier has to handle
            // a mesh whose vertices cannot be read.
            mesh.UploadMeshData(true);
            var meshPart = Part("Locked Mesh");
            meshPart.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshPart.AddComponent<MeshRenderer>().sharedMaterial = new Material { mainTexture = new Texture2D(2, 2) { name = "Skin" } };
            Part("Label").AddComponent<TMPro.TextMeshProUGUI>().text = "no part";
            try
            {
                var log = WithNewSelector(Open, "mouse 500 500", "screen");
                // The part carrying both components is logged as Image, so Image is taken before
                // SpriteRenderer, and the text label is left out.
                Assert.Contains("Menu cursor parts: Both:Image, Sprite:Sprite, Locked Mesh:Mesh", log);
                // The unreadable mesh part is drawn as an image of its material's texture, Skin.
                Assert.Contains("image texture Skin", log);
            }
            finally
            {
                Object.Destroy(cursor.gameObject);
                // Destroying the test cursor is not enough: instance must point back to the game's
                // cursor, found as any loaded MenuCursor other than this one, or later tests would
                // use a destroyed object.
                MenuCursor.instance = Resources.FindObjectsOfTypeAll<MenuCursor>().First(c => c != cursor);
            }
        }

        [Fact]
        public void WithoutTheGamesCursorTheArrowIsDrawn()
        {
            var menuCursor = MenuCursor.instance;
            MenuCursor.instance = null;
            try
            {
                var log = WithNewSelector(Open, "frames 300", "mouse 500 500", "screen");
                Assert.Contains("menu cursor could not be copied; using a simple arrow instead.", log);
                // The fallback arrow has no texture name and is 30 by 45 pixels, with its top-left
                // corner at the mouse point 500,500.
                Assert.Contains("image texture  [500,455 530,500]", log);
            }
            finally { MenuCursor.instance = menuCursor; }
        }
    }
}
