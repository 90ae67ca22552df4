// Don't let gameplay read the mouse or keyboard while the menu is open.
// Gameplay keeps running under the in-game menu, so everything that polls input
// would otherwise react to what the player does in the menu. The game reads input
// through a few accessors on `InputManager` (and `SemiFunc.UIMouseHover`), so those
// are blocked for as long as the menu is open.
//
// These patches are installed once and kept, with `Active` as the switch.
using HarmonyLib;
using Photon.Pun;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MapSelector
{
    /// <summary>Don't let gameplay read input while the menu is open.</summary>
    public static class InputBlocker
    {
        /// <summary>While true, the patched accessors report no input.</summary>
        public static bool Active;

        public static void Apply(Harmony h)
        {
            // Held and released keys are blocked as well as presses, so nothing carries over into
            // gameplay while the menu is open.
            Block(h, typeof(InputManager), "KeyDown", nameof(FalseBool));
            Block(h, typeof(InputManager), "KeyUp", nameof(FalseBool));
            Block(h, typeof(InputManager), "KeyHold", nameof(FalseBool));
            Block(h, typeof(InputManager), "GetMovement", nameof(ZeroVector2));
            Block(h, typeof(InputManager), "GetUINavigate", nameof(ZeroVector2));
            Block(h, typeof(InputManager), "GetMenuMouseDelta", nameof(ZeroVector2));
            Block(h, typeof(InputManager), "GetRawMouseDelta", nameof(ZeroVector2));
            Block(h, typeof(InputManager), "GetMovementX", nameof(ZeroFloat));
            Block(h, typeof(InputManager), "GetMovementY", nameof(ZeroFloat));
            Block(h, typeof(InputManager), "GetMouseX", nameof(ZeroFloat));
            Block(h, typeof(InputManager), "GetMouseY", nameof(ZeroFloat));
            Block(h, typeof(InputManager), "GetScrollY", nameof(ZeroFloat));
            // Blocking hover makes the game's own UI act as if the mouse is over nothing.
            Block(h, typeof(SemiFunc), "UIMouseHover", nameof(FalseBool));
        }

        private static void Block(Harmony h, Type type, string method, string prefix)
        {
            try
            {
                // A missing method is thrown as an exception so it lands in the same warning. Each
                // accessor is patched separately, so one missing accessor doesn't stop the others.
                var m = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.Name, method);
                h.Patch(m, new HarmonyMethod(typeof(InputBlocker), prefix));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Input block for {type.Name}.{method} unavailable: {e.Message}"); }
        }

        private static bool FalseBool(ref bool __result)
        {
            // Returning true runs the game's own method. Returning false skips it and hands back
            // __result instead.
            if (!Active) return true;
            __result = false;
            return false;
        }

        private static bool ZeroFloat(ref float __result)
        {
            if (!Active) return true;
            __result = 0f;
            return false;
        }

        private static bool ZeroVector2(ref Vector2 __result)
        {
            if (!Active) return true;
            __result = Vector2.zero;
            return false;
        }
    }
}
