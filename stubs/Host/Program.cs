// The host example (the start): does the game's and the loader's part and no more. It builds the
// game world from the stand-ins, loads the plug-in from MapSelector.dll as the loader does, then
// reads one command a line from standard input, running frames in between. See README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Localization;
using UnityEngine.UI;

public static class HostGame
{
    static RunManager run;
    static MenuPageLobby lobbyPage;
    static Level shownLevel;
    static string shownRoom = "";

    public static void Main()
    {
        Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            Console.WriteLine("> " + line);
            if (!Run(line)) break;
        }
    }

    /// <summary>Builds the game world, loads the plug-in and enters the main menu.</summary>
    public static void Start()
    {
        Screen.width = 1920;
        Screen.height = 1080;
        BuildWorld();
        string path = Path.Combine(AppContext.BaseDirectory, "MapSelector.dll");
        // MapSelector.dll comes from the host's own folder, and only the first type carrying
        // BepInPlugin is started, unchecked for BaseUnityPlugin. BepInEx loads plug-ins from
        // BepInEx/plugins and starts every such BaseUnityPlugin type.
        Type plugin = Assembly.LoadFrom(path).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // The plug-in goes on a plain GameObject, whereas BepInEx also marks its manager object
        // with DontDestroyOnLoad.
        new GameObject("BepInEx_Manager").AddComponent(plugin);
        Run("level mainmenu");
    }

    // ------------------------------------------------------------------ the game world

    static Level NewLevel(string name) => new Level { name = name };

    static Sprite Art(string name) => Sprite.Create(new Texture2D(32, 18) { name = name }, new Rect(0, 0, 32, 18), new Vector2(0.5f, 0.5f));

    static T Child<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    static void BuildWorld()
    {
        var gameFont = new TMP_FontAsset { name = "GameFont SDF" };
        TMP_Settings.defaultFontAsset = new TMP_FontAsset { name = "LiberationSans SDF" };

        var es = new GameObject("EventSystem").AddComponent<EventSystem>();
        es.gameObject.AddComponent<InputSystemUIInputModule>();
        new GameObject("Gameplay").AddComponent<Gameplay>();
        new GameObject("Menu Manager").AddComponent<MenuManager>();
        new GameObject("Input Manager").AddComponent<InputManager>();

        run = new GameObject("Run Manager").AddComponent<RunManager>();
        run.levelSplashScreen = NewLevel("Level - Splash Screen");
        run.levelMainMenu = NewLevel("Level - Main Menu");
        run.levelLobbyMenu = NewLevel("Level - Lobby Menu");
        run.levelLobby = NewLevel("Level - Lobby");
        run.levelShop.Add(NewLevel("Level - Shop"));

        var manor = NewLevel("Level - Manor");
        manor.NarrativeName = "Old Manor";
        manor.LoadingGraphic01 = new PrefabRef<Sprite>(() => Art("Manor 01"));
        manor.LoadingGraphic02 = new PrefabRef<Sprite>(() => Art("Manor 02"));
        manor.LoadingGraphic03 = new PrefabRef<Sprite>(() => Art("Manor 03"));
        var harbor = NewLevel("Level - Harbor");
        harbor.NarrativeName = "Harbor";
        harbor.NarrativeNameLocalized = new LocalizedString();
        harbor.NarrativeNameLocalized.Table["en"] = "Rusty Harbor";
        harbor.LoadingGraphic01 = new PrefabRef<Sprite>(() => Art("Harbor 01"));
        harbor.LoadingGraphic02 = new PrefabRef<Sprite>(() => throw new FileNotFoundException("asset bundle 'harbor_loading_02' is missing"));
        var manorCopy = NewLevel("Level - Manor");
        manorCopy.NarrativeName = "Manor Copy";
        run.levels.AddRange(new[] { manor, harbor, NewLevel("Level - Lab"), null, manorCopy,
            NewLevel("Level - Mines"), NewLevel("Level - Museum"), NewLevel("Level - Arena") });

        // The loading screen draws its graphics in the order 02, 03, 01.
        var loading = new GameObject("Loading UI", typeof(RectTransform)).AddComponent<LoadingUI>();
        loading.loadingGraphic02 = Child<Image>("Graphic 02", loading.transform);
        var front = new GameObject("Front", typeof(RectTransform));
        front.transform.SetParent(loading.transform, false);
        loading.loadingGraphic03 = Child<Image>("Graphic 03", front.transform);
        loading.loadingGraphic01 = Child<Image>("Graphic 01", front.transform);

        var menu = new GameObject("Menu Canvas").AddComponent<Canvas>();
        foreach (var label in new[] { "SINGLE PLAYER", "MULTIPLAYER", "QUIT" })
        {
            var t = Child<TextMeshProUGUI>(label, menu.transform);
            t.font = gameFont;
            t.text = label;
        }

        // The HUD is 640x360 units; the main render's overlay covers the screen.
        var hud = new GameObject("HUD Canvas", typeof(RectTransform));
        ((RectTransform)hud.transform).sizeDelta = new Vector2(640f, 360f);
        hud.AddComponent<HUDCanvas>();
        var renderMain = new GameObject("Render Texture Main").AddComponent<RenderTextureMain>();
        var overlayCanvas = renderMain.gameObject.AddComponent<Canvas>();
        overlayCanvas.sortingOrder = -1;
        renderMain.overlayRawImage = Child<RawImage>("Overlay", overlayCanvas.transform);
        renderMain.overlayRawImage.rectTransform.anchorMin = Vector2.zero;
        renderMain.overlayRawImage.rectTransform.anchorMax = Vector2.one;
        renderMain.overlayRawImage.rectTransform.sizeDelta = Vector2.zero;

        // The menu cursor: a hidden readable arrow mesh first, then an outline image.
        var cursor = new GameObject("Menu Cursor").AddComponent<MenuCursor>();
        var meshObject = new GameObject("Arrow Mesh");
        meshObject.transform.SetParent(cursor.transform, false);
        meshObject.SetActive(false);
        meshObject.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            name = "Arrow",
            vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, -10f, 0f), new Vector3(7f, -7f, 0f) },
            triangles = new[] { 0, 1, 2 }
        };
        var material = new Material();
        material.color = new Color(1f, 0.6f, 0.1f);
        meshObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        var outlineTex = new Texture2D(8, 12) { name = "Cursor Outline" };
        var outline = Child<Image>("Outline", cursor.transform);
        outline.sprite = Sprite.Create(outlineTex, new Rect(0, 0, 8, 12), new Vector2(0f, 1f));
        outline.rectTransform.sizeDelta = new Vector2(8f, 12f);
    }

    /// <summary>The game's gameplay: reads InputManager each frame and says what it sees.</summary>
    class Gameplay : MonoBehaviour
    {
        void Update()
        {
            var input = InputManager.instance;
            foreach (InputKey k in Enum.GetValues(typeof(InputKey)))
                if (input.KeyDown(k)) Debug.Log("gameplay input: " + k);
            if (input.GetMovement() != Vector2.zero) Debug.Log("gameplay input: movement " + input.GetMovement());
            if (input.GetUINavigate() != Vector2.zero) Debug.Log("gameplay input: navigate " + input.GetUINavigate());
            if (input.GetScrollY() != 0f) Debug.Log("gameplay input: scroll " + input.GetScrollY());
        }
    }

    // ------------------------------------------------------------------ commands

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            Engine.Frame();
            if (run.levelCurrent != shownLevel)
            {
                shownLevel = run.levelCurrent;
                Debug.Log("entered " + (shownLevel != null ? shownLevel.name : "no level"));
            }
            var room = PhotonNetwork.CurrentRoom;
            string props = room == null ? "" : string.Join(", ", room.CustomProperties.Select(p => p.Key + " = " + p.Value));
            if (props != shownRoom && room != null) Console.WriteLine("[room] " + (props.Length > 0 ? props : "(no properties)"));
            shownRoom = props;
        }
    }

    static void Tap(UnityEngine.InputSystem.Controls.ButtonControl button)
    {
        button.Press();
        Frames(1);
        button.Release();
    }

    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Runs one command line; false once the game closes.</summary>
    public static bool Run(string line)
    {
        string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        try
        {
            var mouse = Mouse.current;
            switch (w[0])
            {
                case "frames": Frames(int.Parse(w[1])); break;
                case "key":
                    if (Enum.TryParse(w[1], true, out Key key) && key != Key.None) Tap(Keyboard.current[key]);
                    else Console.WriteLine("[host] no key named " + w[1]);
                    break;
                case "pad": Pad(w); break;
                case "mouse": mouse.MoveTo(new Vector2(Num(w[1]), Num(w[2]))); Frames(1); break;
                case "click": mouse.MoveTo(new Vector2(Num(w[1]), Num(w[2]))); Tap(mouse.leftButton); break;
                case "scroll": mouse.scroll.Set(new Vector2(0f, Num(w[1]))); Frames(1); break;
                case "level": EnterLevel(w[1] == "next" || w.Length == 2 ? w[1] : string.Join(" ", w.Skip(1))); break;
                case "singleplayer": SemiFunc.MenuActionSingleplayerGame("save 1", new List<string>()); Frames(1); break;
                case "lobbystart":
                    if (lobbyPage == null) Console.WriteLine("[host] there is no lobby page: enter the lobby first");
                    else { lobbyPage.ButtonStart(); Frames(1); }
                    break;
                case "room": Room(w[1]); Frames(1); break;
                case "roomset":
                    var props = new Hashtable();
                    props[w[1]] = w.Length > 2 ? string.Join(" ", w.Skip(2)) : null;
                    PhotonNetwork.CurrentRoom.SetCustomProperties(props);
                    Frames(1);
                    break;
                case "screen": PrintScreen(); break;
                case "quit": return false;
                default: Console.WriteLine("[host] unknown command: " + w[0]); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is NullReferenceException)
        {
            Console.WriteLine("[host] cannot run '" + line + "': " + e.Message);
        }
        return true;
    }

    static void Pad(string[] w)
    {
        var pad = Gamepad.current ?? new Gamepad();
        switch (w[1])
        {
            case "left": Tap(pad.dpad.left); break;
            case "right": Tap(pad.dpad.right); break;
            case "up": Tap(pad.dpad.up); break;
            case "down": Tap(pad.dpad.down); break;
            case "south": Tap(pad.buttonSouth); break;
            case "east": Tap(pad.buttonEast); break;
            case "start": Tap(pad.startButton); break;
            // The stick stays where it is put until it is moved again.
            case "stick": pad.leftStick.Set(new Vector2(Num(w[2]), Num(w[3]))); Frames(1); break;
            default: Console.WriteLine("[host] no gamepad control named " + w[1]); break;
        }
    }

    static void EnterLevel(string name)
    {
        Level level;
        switch (name)
        {
            case "splash": level = run.levelSplashScreen; break;
            case "mainmenu": level = run.levelMainMenu; break;
            case "lobbymenu": level = run.levelLobbyMenu; break;
            case "lobby": level = run.levelLobby; break;
            case "shop": level = run.levelShop[0]; break;
            // The run moves on: the current level counts as completed and the game sets the next one.
            case "next": run.levelsCompleted++; run.SetRunLevel(); level = run.levelCurrent; break;
            default: level = run.levels.FirstOrDefault(l => l != null && l.name == name); break;
        }
        if (level == null) { Console.WriteLine("[host] the game has no level " + name); return; }
        run.levelCurrent = level;
        // The lobby's menu page exists while the game is in the lobby.
        if (level == run.levelLobby && lobbyPage == null) lobbyPage = new GameObject("Menu Page Lobby").AddComponent<MenuPageLobby>();
        if (level != run.levelLobby && lobbyPage != null) UnityEngine.Object.Destroy(lobbyPage.gameObject);
        Frames(1);
    }

    static void Room(string what)
    {
        if (what != "host" && what != "client" && what != "leave") { Console.WriteLine("[host] room takes host, client or leave"); return; }
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.CurrentRoom = what == "leave" ? null : new Room("room 1");
        PhotonNetwork.IsMasterClient = what == "host";
        // Leaving the room closes the lobby page; the game leaves the lobby level afterwards.
        if (what == "leave" && lobbyPage != null) UnityEngine.Object.Destroy(lobbyPage.gameObject);
    }

    // ------------------------------------------------------------------ the screen

    /// <summary>Each visible text, image, texture or mesh of the active canvases, in draw order, in screen pixels.</summary>
    static void PrintScreen()
    {
        var roots = Resources.FindObjectsOfTypeAll<Canvas>()
            .Where(c => c.gameObject.activeInHierarchy && c.transform.parent?.GetComponentInParent<Canvas>() == null)
            .OrderBy(c => c.sortingOrder);
        foreach (var c in roots) Walk(c.transform, 1f, new Rect(0, 0, Screen.width, Screen.height));
    }

    static Rect ScreenRect(RectTransform rt)
    {
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        float x0 = corners.Min(p => p.x), y0 = corners.Min(p => p.y), x1 = corners.Max(p => p.x), y1 = corners.Max(p => p.y);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    static Rect Clip(Rect a, Rect b)
    {
        float x0 = Math.Max(a.xMin, b.xMin), y0 = Math.Max(a.yMin, b.yMin), x1 = Math.Min(a.xMax, b.xMax), y1 = Math.Min(a.yMax, b.yMax);
        return new Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }

    static void Walk(Transform t, float alpha, Rect clip)
    {
        if (!t.gameObject.activeSelf) return;
        var group = t.GetComponent<CanvasGroup>();
        if (group != null) alpha *= group.alpha;
        var rt = t as RectTransform;
        if (rt != null && t.GetComponent<RectMask2D>() != null) clip = Clip(clip, ScreenRect(rt));
        var g = t.GetComponent<Graphic>();
        if (g != null && g.enabled && g.color.a * alpha > 0.001f)
        {
            Rect r = ScreenRect(rt);
            Rect visible = Clip(r, clip);
            bool shown = r.width * r.height == 0 ? clip.Contains(r.min) : visible.width * visible.height > 0;
            string at = string.Format(CultureInfo.InvariantCulture, "[{0:0},{1:0} {2:0},{3:0}]", r.xMin, r.yMin, r.xMax, r.yMax);
            string what = g is TextMeshProUGUI text && text.text.Length > 0 ? $"text \"{text.text}\" {text.font?.name} {text.fontSize:0.#}"
                : g is Image img && img.sprite != null ? "image sprite " + img.sprite.name
                : g is RawImage raw && raw.texture != null ? "image texture " + raw.texture.name
                : !(g is Image || g is RawImage || g is TextMeshProUGUI) ? "mesh " + g.vertexCount + " vertices, scale " + t.localToWorldMatrix.GetColumn(0).x.ToString("0.##", CultureInfo.InvariantCulture)
                : null;
            Color color = g.color;
            color.a *= alpha;
            if (shown && what != null) Console.WriteLine($"[screen] {what} {at} {color}  ({t.name})");
        }
        for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), alpha, clip);
    }
}
