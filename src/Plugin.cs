/*
 * Entry point loaded by BepInEx. Awake binds the settings the rest of the mod reads, then applies
 * the Harmony patches from Patches and InputBlocker. It then creates one hidden GameObject
 * carrying MapSelectorUI and MapSync. Settings are bound before patching, so the static
 * ConfigEntry fields are already set when any handler reads them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace MapSelector
{
    // ======================================================================
    //  Plugin
    // ======================================================================

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance and the root GameObject.
        /// </summary>
        public const string PluginGuid = "MapSelector";
        public const string PluginName = "Map Selector";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Static so patch handlers and other classes can log without a plugin reference; it is
        /// null until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake to this plugin component.
        /// </summary>
        internal static Plugin Instance;

        // ------------------------------------------------------------------ config

        public static ConfigEntry<string> SelectedMap;              // asset name, "" = Random
        public static ConfigEntry<ApplyMode> Mode;
        public static ConfigEntry<bool> ShowSelectorOnStart;
        public static ConfigEntry<Key> KeyOpenSelector;
        public static ConfigEntry<float> UiScale;

        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // An empty string stands for Random.
            SelectedMap = Config.Bind("General", "SelectedMap", "",
                "Internal asset name of the selected map (e.g. \"Level - Manor\"). Empty = Random (vanilla behaviour). Normally set through the in-game selector.");
            Mode = Config.Bind("General", "ApplyMode", ApplyMode.EveryLevel,
                "EveryLevel: every level of the run is the selected map. FirstLevelOnly: only the first level of a run is forced, later levels are random.");
            ShowSelectorOnStart = Config.Bind("General", "ShowSelectorOnStart", true,
                "Open the full-screen Map Selector when starting a single-player game, or when the host presses Start in the multiplayer lobby.");
            KeyOpenSelector = Config.Bind("Keys", "OpenSelector", Key.F4,
                "Open/close the Map Selector in the main menu, the multiplayer lobby, the truck and the shop.");
            // AcceptableValueRange limits this setting to 0.6 through 1.6.
            UiScale = Config.Bind("Display", "UiScale", 1f,
                new ConfigDescription("Extra scale applied on top of automatic resolution scaling.", new AcceptableValueRange<float>(0.6f, 1.6f)));

            harmony = new Harmony(PluginGuid);
            Patches.Apply(harmony);
            InputBlocker.Apply(harmony);

            // HideAndDontSave keeps the object out of the hierarchy and out of scene saves.
            // DontDestroyOnLoad keeps it and its components alive across scene loads.
            var rootObject = new GameObject(PluginGuid) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(rootObject);
            rootObject.AddComponent<MapSelectorUI>();
            rootObject.AddComponent<MapSync>();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Press {KeyOpenSelector.Value} in menus / truck to choose a map.");
        }
    }

    public enum ApplyMode
    {
        EveryLevel,
        FirstLevelOnly
    }
}
