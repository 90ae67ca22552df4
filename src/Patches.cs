/*
 * Hooks the game's run-level assignment and its two game-start calls through Harmony. Apply must
 * run once at load. It installs a postfix that overwrites the level the host just picked. It also
 * installs prefixes that cancel a start, open the selector, and hand it a callback that repeats
 * the same start later. The shared Bypass flag lets that repeated call pass the prefixes instead
 * of reopening the selector. Every patching or runtime failure is logged and leaves the game's own
 * behaviour in place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace MapSelector
{
    public static class Patches
    {
        /// <summary>
        /// True only while RunBypassed runs its action, so the repeated start call goes straight
        /// through. Because it is static, any other start call made during that window also passes.
        /// </summary>
        internal static bool Bypass;

        /// <summary>
        /// Handle on the lobby's joiningPlayer field; when it is null, LobbyStartPrefix simply
        /// skips the joining check.
        /// </summary>
        private static FieldInfo joiningPlayerField;

        /// <summary>
        /// Only the level forcer is critical; if a start prompt fails to patch, the selector can
        /// still be opened by hotkey.
        /// </summary>
        public static void Apply(Harmony h)
        {
            // --- force the level -------------------------------------------------
            Patch(h, typeof(RunManager), "SetRunLevel", null, "SetRunLevelPostfix", critical: true);

            // --- prompt before starting ------------------------------------------
            // A prefix on the actual start calls can veto them.
            Patch(h, typeof(SemiFunc), "MenuActionSingleplayerGame", "SingleplayerStartPrefix", null, critical: false);
            Patch(h, typeof(MenuPageLobby), "ButtonStart", "LobbyStartPrefix", null, critical: false);

            joiningPlayerField = AccessTools.Field(typeof(MenuPageLobby), "joiningPlayer");
        }

        private static void Patch(Harmony h, Type type, string method, string prefix, string postfix, bool critical)
        {
            try
            {
                // AccessTools.Method returns null when nothing matches, so this check turns that
                // into an exception the catch reports like any other failure.
                var original = AccessTools.Method(type, method);
                if (original == null)
                    throw new MissingMethodException(type.Name, method);

                // Handlers are looked up by name on this class, so these strings must match the
                // private static methods below.
                var pre = prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null;
                var post = postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null;
                h.Patch(original, prefix: pre, postfix: post);
            }
            catch (Exception e)
            {
                // Every failure is swallowed here; critical only changes the log level and the
                // wording.
                string message = $"Could not patch {type.Name}.{method}: {e.Message}";
                if (critical)
                    Plugin.Log.LogError(message + " - map selection will NOT be applied (game update?).");
                else
                    Plugin.Log.LogWarning(message + " - the selector will not open automatically there (hotkey still works).");
            }
        }

        // ==================================================================
        //  Level forcer
        // ==================================================================

        private static void SetRunLevelPostfix(RunManager __instance)
        {
            try
            {
                // Only the host or a solo player overrides the level; on clients this postfix
                // changes nothing.
                if (__instance == null || !SemiFunc.IsMasterClientOrSingleplayer())
                    return;

                // A null result means no map should be forced, so the level the game chose stays.
                Level forced = MapSelection.ResolveForRunLevel(__instance);
                if (forced == null)
                    return;

                // Because this runs after SetRunLevel, the assignment replaces the level the
                // original just set.
                __instance.levelCurrent = forced;
                Plugin.Log.LogInfo($"Map Selector: next level forced to {forced.name} ({MapCatalog.GetDisplayName(forced)})");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("SetRunLevel postfix failed, keeping the random map: " + e);
            }
        }

        // ==================================================================
        //  Start prompts (selector opens, then the original start runs)
        // ==================================================================

        private static bool SingleplayerStartPrefix(string saveFileName, List<string> saveFileBackups)
        {
            // Returning true lets the original start run unchanged; returning false skips it.
            if (Bypass || !Plugin.ShowSelectorOnStart.Value)
                return true;

            try
            {
                var ui = MapSelectorUI.Instance;
                if (ui == null)
                    return true;

                // The original arguments are captured in the closure so the deferred call repeats
                // exactly the same start. Returning false cancels the current one.
                ui.OpenForStart("Single Player", () => RunBypassed(() => SemiFunc.MenuActionSingleplayerGame(saveFileName, saveFileBackups)));
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not open the selector, starting normally: " + e);
                return true;
            }
        }

        private static bool LobbyStartPrefix(MenuPageLobby __instance)
        {
            if (Bypass || !Plugin.ShowSelectorOnStart.Value)
                return true;

            try
            {
                // Only the host starts a lobby game.
                if (!SemiFunc.IsMasterClient())
                    return true;

                // Assumes the field holds a bool; a mismatch throws and falls into the catch,
                // which starts normally.
                if (joiningPlayerField != null && (bool)joiningPlayerField.GetValue(__instance))
                    return true; // a player is joining - don't delay it

                var ui = MapSelectorUI.Instance;
                if (ui == null)
                    return true;

                ui.OpenForStart("Multiplayer - Host", () =>
                {
                    // Guards against the lobby instance being gone by the time the selector's
                    // callback runs.
                    if (__instance == null)
                    {
                        MapSelectorUI.Toast("The lobby closed - start was cancelled.");
                        return;
                    }
                    RunBypassed(() => __instance.ButtonStart());
                });
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not open the selector, starting normally: " + e);
                return true;
            }
        }

        /// <summary>
        /// Bypass is set before the action and always cleared afterwards, even if it throws.
        /// Exceptions are logged and shown as a toast instead of reaching the caller.
        /// </summary>
        private static void RunBypassed(Action a)
        {
            Bypass = true;
            try
            {
                try { a(); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Starting the game failed: " + e);
                    MapSelectorUI.Toast("Could not start the game - see the BepInEx log.");
                }
            }
            finally { Bypass = false; }
        }

    }
}
