// Stand-in for the game's own classes (global namespace): the run and its levels, the loading
// screen, menu pages, input, the HUD, the menu cursor and menu sounds. Plain game behaviour
// that lets the plug-in run; the host example builds the game world from these.
// Written from what src/, the host example and the tests call; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.UI;

/// <summary>A reference to an asset that is loaded when asked for.</summary>
public class PrefabRef<T> where T : UnityEngine.Object
{
    readonly Func<T> load;
    public PrefabRef(Func<T> load) { this.load = load; }
    public bool IsValid() => load != null;
    public T Prefab => load();
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public LocalizedString NarrativeNameLocalized;
    public PrefabRef<Sprite> LoadingGraphic01, LoadingGraphic02, LoadingGraphic03;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    static readonly System.Random random = new System.Random();

    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;
    public Level levelSplashScreen, levelMainMenu, levelLobbyMenu, levelLobby;
    public List<Level> levelShop = new List<Level>();

    void Awake() => instance = this;

    /// <summary>Picks the run's next level at random from the game's levels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        var maps = levels.Where(l => l != null).ToList();
        levelCurrent = maps[random.Next(maps.Count)];
    }

    /// <summary>Starts a new run: the first level is set and entered.</summary>
    internal void StartRun(string how)
    {
        levelsCompleted = 0;
        SetRunLevel();
        Debug.Log(how + " run started in " + levelCurrent.name);
    }
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public Image loadingGraphic01, loadingGraphic02, loadingGraphic03;
    void Awake() => instance = this;
}

public enum InputModes { KeyboardMouse, Controller }

public static class SemiFunc
{
    public static InputModes InputMode()
    {
        var pad = Gamepad.current;
        return pad != null && pad.lastUpdateTime > Math.Max(Keyboard.current.lastUpdateTime, Mouse.current.lastUpdateTime)
            ? InputModes.Controller : InputModes.KeyboardMouse;
    }

    public static bool IsMultiplayer() => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || IsMasterClient();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MenuActionSingleplayerGame(string saveFileName, List<string> saveFileBackups)
    {
        RunManager.instance.StartRun("Single-player (save " + (saveFileName ?? "new") + ")");
    }

    /// <summary>Whether the pointer is over the game's UI, which covers the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool UIMouseHover()
    {
        Vector2 p = Mouse.current.position.ReadValue();
        return p.x >= 0 && p.y >= 0 && p.x < Screen.width && p.y < Screen.height;
    }

    public static void CursorUnlock(float time) => Cursor.lockState = CursorLockMode.None;
}

public class MenuPage : MonoBehaviour { }

public class MenuPageLobby : MenuPage
{
    private bool joiningPlayer = false;   // set by the game while a player joins

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonStart() => RunManager.instance.StartRun("Multiplayer" + (joiningPlayer ? " (a player joining)" : ""));
}

public enum InputKey { Jump, Interact, Confirm, Back, Menu }

/// <summary>The game's input accessors, read from the keyboard, mouse and gamepad.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    void Awake() => instance = this;

    static Key KeyOf(InputKey k) =>
        k == InputKey.Jump ? Key.Space : k == InputKey.Interact ? Key.E : k == InputKey.Confirm ? Key.Enter : k == InputKey.Back ? Key.Escape : Key.Tab;

    static Vector2 Axis(Key left, Key right, Key down, Key up)
    {
        var kb = Keyboard.current;
        return new Vector2(kb[right].ReadValue() - kb[left].ReadValue(), kb[up].ReadValue() - kb[down].ReadValue());
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyDown(InputKey key) => Keyboard.current[KeyOf(key)].wasPressedThisFrame;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyUp(InputKey key) => Keyboard.current[KeyOf(key)].wasReleasedThisFrame;
    [MethodImpl(MethodImplOptions.NoInlining)] public bool KeyHold(InputKey key) => Keyboard.current[KeyOf(key)].isPressed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetMovement() => Axis(Key.A, Key.D, Key.S, Key.W) + (Gamepad.current != null ? Gamepad.current.leftStick.ReadValue() : Vector2.zero);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetUINavigate() => Axis(Key.LeftArrow, Key.RightArrow, Key.DownArrow, Key.UpArrow) + (Gamepad.current != null ? Gamepad.current.dpad.ReadValue() : Vector2.zero);

    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetMenuMouseDelta() => Mouse.current.delta.ReadValue();
    [MethodImpl(MethodImplOptions.NoInlining)] public Vector2 GetRawMouseDelta() => Mouse.current.delta.ReadValue();
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementX() => Axis(Key.A, Key.D, Key.S, Key.W).x;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMovementY() => Axis(Key.A, Key.D, Key.S, Key.W).y;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseX() => Mouse.current.delta.ReadValue().x;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetMouseY() => Mouse.current.delta.ReadValue().y;
    [MethodImpl(MethodImplOptions.NoInlining)] public float GetScrollY() => Mouse.current.scroll.ReadValue().y;
}

public class HUDCanvas : MonoBehaviour
{
    public static HUDCanvas instance;
    private RectTransform rect;
    void Awake() { instance = this; rect = GetComponent<RectTransform>(); }
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;
    public RawImage overlayRawImage;
    void Awake() => instance = this;
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick }
    public static MenuManager instance;
    void Awake() => instance = this;

    /// <summary>
    /// In this stub, only the word "hover" is logged; pitch and volume are ignored and no sound is
    /// played, unlike the game's menu, which plays a hover sound.
    /// </summary>
    public void MenuEffectHover(float pitch = -1f, float volume = -1f) => Debug.Log("sound: hover");

    /// <summary>
    /// In this stub, the click type's name is logged in lower case, for example "sound: confirm".
    /// The page, pitch, volume and both sound flags are ignored, and no sound is played, unlike the
    /// game's menu, which plays the click sound.
    /// </summary>
    public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null, float pitch = -1f, float volume = -1f, bool soundOnly = false, bool forceSound = false)
        => Debug.Log("sound: " + effectType.ToString().ToLowerInvariant());
}
