/*
 * Plugin entry point that installs the Harmony patches, initializes the color config and attaches
 * the picker window and the tint manager to its own GameObject.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimArmorColors
{
    /// <summary>
    /// Valheim Armor Colors. Numpad * opens the picker.
    ///
    /// Aim at a companion or an armor stand before opening it to color what that
    /// one is wearing; otherwise it colors your own items.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public class ArmorColorsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony id, so UnpatchSelf removes only patches
        /// made under this id.
        /// </summary>
        public const string PluginGUID = "com.yourname.valheim.armorcolors";
        public const string PluginName = "ArmorColors";
        public const string PluginVersion = "1.2.0";

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            try
            {
                Log = Logger;

                _harmony = new Harmony(PluginGUID);
                _harmony.PatchAll();

                // The config is initialized before the two components are attached to the object.
                ArmorColorConfig.Init(Config);

                gameObject.AddComponent<ColorPickerUI>();
                gameObject.AddComponent<ArmorTintManager>();

                Log.LogInfo($"{PluginName} {PluginVersion} loaded. Numpad * = color picker; aim at a companion or armor stand first to color theirs.");
            }
            catch (Exception e)
            {
                Logger.LogError($"[ArmorColorsPlugin] Failed to initialise: {e}");
            }
        }

        private void OnDestroy()
        {
            // _harmony is null if setup failed before it was created.
            _harmony?.UnpatchSelf();
        }
    }
}
