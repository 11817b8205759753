/*
 * Stores per-character, per-item colors and the list of companion prefab names in the plugin's
 * config file, and hands parsed colors back to the painter and the picker. Each character key and
 * item gets its own config entry, created the first time it is asked for and cached in a slot. The
 * slot keeps the last text read and the color parsed from it, so text is parsed again only after
 * the stored string changes. Init must run before any color is read or written, because every
 * entry is bound through the ConfigFile it stores.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimArmorColors
{
    /// <summary>
    /// Who gets colored, and the colors themselves.
    ///
    /// Two sections in the plugin's BepInEx config file:
    ///
    /// [General]          CompanionPrefabs: prefab names of companions whose outfits
    ///                    can be colored, separated by commas.
    /// [ItemColors]       Your colors, one line per item. The key is
    ///                    charKey::itemName, and the value is R,G,B,A in 0-255.
    ///     ChestTier1 = 232,190,37,255
    ///     ChestTier1 = 0,0,0,0        0 alpha = that color is off, keep the original look
    /// </summary>
    public static class ArmorColorConfig
    {
        /// <summary>
        /// Zero alpha marks an item as uncolored, and clearing writes this value back.
        /// </summary>
        public const string DefaultColor = "0,0,0,0";
        public const float PointRange = 20f;

        /// <summary>
        /// Stays null until Init runs; SlotFor binds through it, so a color call made before Init
        /// fails.
        /// </summary>
        private static ConfigFile _cfg = null;
        private static ConfigEntry<string> _companionPrefabs;
        /// <summary>
        /// The raw config text that CompanionNames was last built from.
        /// </summary>
        private static string _companionPrefabsRead;

        /// <summary>Companion prefab names. Rebuilt when the config line changes.</summary>
        private static readonly HashSet<string> CompanionNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Character key -> item -> slot, built lazily.</summary>
        private static readonly Dictionary<string, Dictionary<string, Slot>> Slots
            = new Dictionary<string, Dictionary<string, Slot>>();

        /// <summary>
        /// Caches one item's entry with its last-read text and parsed color, so GetColor reparses
        /// only when that text differs.
        /// </summary>
        private sealed class Slot
        {
            public ConfigEntry<string> Entry;
            public string Read;
            public Color Color;
        }

        public static void Init(ConfigFile cfg)
        {
            _cfg = cfg;

            _companionPrefabs = cfg.Bind("General", "CompanionPrefabs", "dhack_companion,HC_Companion",
                "Prefab names of companions whose outfits can be colored, separated by commas. "
                + "dhack_companion is Quad's Companion, HC_Companion is Offline Companions. "
                + "Aim at a companion and open the picker to color what it wears.");
        }

        public static bool IsCompanionPrefab(string prefabName)
        {
            // Before Init, or for a null or empty name, nothing counts as a companion.
            if (_companionPrefabs == null || string.IsNullOrEmpty(prefabName)) return false;

            string list = _companionPrefabs.Value ?? "";
            // The set is rebuilt only when the config text differs from what was last read; for
            // example, " a, b,,c" gives {a, b, c}, matched without regard to case.
            if (list != _companionPrefabsRead)
            {
                _companionPrefabsRead = list;
                CompanionNames.Clear();
                foreach (string raw in list.Split(','))
                {
                    string name = raw.Trim();
                    if (name.Length > 0) CompanionNames.Add(name);
                }
            }
            return CompanionNames.Contains(prefabName);
        }

        public static string MakeKey(string charKey, string itemName)
        {
            // ("abc", "CapeLinen") gives "abc::CapeLinen", the key under [ItemColors].
            return charKey + "::" + itemName;
        }

        private static Slot SlotFor(string charKey, string itemName)
        {
            Dictionary<string, Slot> slots;
            // Both dictionary levels are filled lazily, so each character key and item pair is
            // bound once and then reused.
            if (!Slots.TryGetValue(charKey, out slots)) Slots[charKey] = slots = new Dictionary<string, Slot>();

            Slot slot;
            if (!slots.TryGetValue(itemName, out slot))
            {
                slots[itemName] = slot = new Slot
                {
                    Entry = _cfg.Bind("ItemColors", MakeKey(charKey, itemName), DefaultColor,
                                      (ConfigDescription)null),
                };
            }
            return slot;
        }

        public static Color GetColor(string charKey, string itemName)
        {
            Slot slot = SlotFor(charKey, itemName);
            string value = slot.Entry.Value;
            // Read starts as null, so the first call always parses, and later calls reparse only
            // after the entry's text changes.
            if (value != slot.Read)
            {
                slot.Read = value;
                slot.Color = Parse(value ?? DefaultColor);
            }
            return slot.Color;
        }

        public static void SetColor(string charKey, string itemName, Color color)
        {
            // Writing a new string makes the next GetColor see text that differs from Read, so it
            // reparses.
            SlotFor(charKey, itemName).Entry.Value = Serialize(color);
        }

        /// <summary>Resets to the default rather than deleting the entry, so the
        /// item shows up in the config file to say "tried; nothing chosen yet".</summary>
        public static void ClearColor(string charKey, string itemName)
        {
            SlotFor(charKey, itemName).Entry.Value = DefaultColor;
        }

        /// <summary>"r,g,b,a", 0-255 each. Alpha is optional.</summary>
        public static Color Parse(string value)
        {
            // "232,190,37" has no alpha and gives opaque (0.91, 0.75, 0.15); "0,0,0,0" gives zero
            // alpha, which means off; fewer than three parts gives Color.clear, which is also off.
            string[] p = value.Split(',');
            if (p.Length < 3) return Color.clear;

            float r = TryParse(p[0]);
            float g = TryParse(p[1]);
            float b = TryParse(p[2]);
            float a = p.Length >= 4 ? TryParse(p[3]) : 255f;
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        public static string Serialize(Color c)
        {
            // Each channel is scaled to 0-255 and rounded, so Color(1, 0.5, 0, 1) becomes
            // "255,128,0,255", which Parse reads back.
            return string.Format("{0},", Mathf.RoundToInt(c.r * 255f))
                 + string.Format("{0},", Mathf.RoundToInt(c.g * 255f))
                 + string.Format("{0},", Mathf.RoundToInt(c.b * 255f))
                 + string.Format("{0}", Mathf.RoundToInt(c.a * 255f));
        }

        private static float TryParse(string s)
        {
            float value;
            // Text that is not a number counts as 255, a full channel; numbers outside the range
            // are clamped, so "300" becomes 255 and "-5" becomes 0.
            if (!float.TryParse(s.Trim(), out value)) return 255f;
            return Mathf.Clamp(value, 0f, 255f);
        }
    }
}
