// Stand-in for the engine's input package (UnityEngine.InputSystem, .Controls, .UI): the keyboard,
// mouse and gamepad as controls that the host example and the tests press, move and release.
// "Pressed this frame", the mouse delta and the wheel last until the end of the frame.
// Written from what src/, the host example and the tests call.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();
        internal readonly List<InputControl> controls = new List<InputControl>();
        /// <summary>The time of this device's last input.</summary>
        public double lastUpdateTime { get; internal set; }

        protected InputDevice() { devices.Add(this); }

        internal T Add<T>(T control) where T : InputControl
        {
            control.device = this;
            controls.Add(control);
            return control;
        }

        internal static void EndFrame()
        {
            foreach (var d in devices) foreach (var c in d.controls) c.EndFrame();
        }
    }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Keyboard.current always exists here, whereas in the Input System it is null while no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) keys[k] = Add(new KeyControl());
        }

        public KeyControl this[Key key] => keys.TryGetValue(key, out var c) ? c : throw new ArgumentOutOfRangeException(nameof(key));
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl spaceKey => keys[Key.Space];
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl backspaceKey => keys[Key.Backspace];
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        Mouse()
        {
            position = Add(new Vector2Control(false));
            delta = Add(new Vector2Control(true));
            scroll = Add(new Vector2Control(true));
            leftButton = Add(new ButtonControl());
            rightButton = Add(new ButtonControl());
        }

        /// <summary>Moves the pointer to a screen point, with the delta that makes.</summary>
        public void MoveTo(Vector2 p)
        {
            // Each move replaces the delta, so two moves in one frame leave only the second,
            // whereas the Input System adds up mouse deltas within a frame.
            delta.Set(p - position.ReadValue());
            position.Set(p);
        }
    }

    public sealed class Gamepad : InputDevice
    {
        /// <summary>Null until a gamepad is attached.</summary>
        public static Gamepad current { get; private set; }
        public Vector2Control leftStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl startButton { get; }

        public Gamepad()
        {
            leftStick = Add(new Vector2Control(false));
            dpad = Add(new DpadControl(this));
            buttonSouth = Add(new ButtonControl());
            buttonEast = Add(new ButtonControl());
            startButton = Add(new ButtonControl());
            // The gamepad built last becomes current at construction, whereas in the Input System
            // devices are added through InputSystem.AddDevice and current follows the one last
            // added or used.
            current = this;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        public InputDevice device { get; internal set; }
        protected void Touched() => device.lastUpdateTime = Time.unscaledTime;
        internal abstract void EndFrame();
    }

    public class ButtonControl : InputControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        public float ReadValue() => isPressed ? 1f : 0f;

        public void Press()
        {
            if (!isPressed) wasPressedThisFrame = true;
            isPressed = true;
            Touched();
        }

        public void Release()
        {
            if (isPressed) wasReleasedThisFrame = true;
            // A release leaves the device's lastUpdateTime unchanged here, whereas in the Input
            // System any state change, a release too, updates it.
            isPressed = false;
        }

        internal override void EndFrame() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public sealed class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        readonly bool perFrame;
        Vector2 value;
        /// <param name="perFrame">Whether the value is a per-frame amount that returns to zero.</param>
        public Vector2Control(bool perFrame) { this.perFrame = perFrame; }
        public virtual Vector2 ReadValue() => value;

        public void Set(Vector2 v)
        {
            value = v;
            // Setting a zero value does not update lastUpdateTime, and a second Set in one frame
            // replaces rather than adds to the scroll, unlike the Input System.
            if (v != Vector2.zero) Touched();
        }

        internal override void EndFrame() { if (perFrame) value = Vector2.zero; }
    }

    public sealed class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        internal DpadControl(InputDevice pad) : base(false)
        {
            device = pad;
            up = new ButtonControl { device = pad };
            down = new ButtonControl { device = pad };
            left = new ButtonControl { device = pad };
            right = new ButtonControl { device = pad };
        }

        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        internal override void EndFrame() { up.EndFrame(); down.EndFrame(); left.EndFrame(); right.EndFrame(); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module that sits beside the EventSystem.</summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
